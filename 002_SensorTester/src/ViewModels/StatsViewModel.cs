/*
 * Holds communication statistics pushed from the scan system's stats event and, when performance
 * counters can be created, this process's CPU use and the machine's free memory. ShellViewModel
 * attaches Update on each connect and detaches it on disconnect. Each update sets every value and
 * then refreshes all bindings in one call.
 */
using System;
using System.Diagnostics;
using Caliburn.Micro;
using JoeScan.Pinchot;

namespace SensorTester.ViewModels
{
	public class StatsViewModel : Screen, IDisposable
	{
		private readonly PerformanceCounter cpuCounter;
		private readonly PerformanceCounter ramCounter;

		public string RamUsage { get; private set; }
		public string CpuUsage { get; private set; }
		public long GoodPackets { get; private set; }
		public long BadPackets { get; private set; }
		public string DataRate { get; private set; }
		public long Evicted { get; private set; }
		public long Completed { get; private set; }
		public string BytesReceived { get; private set; }
		private bool disposed;
		/// <summary>
		/// Cleared in the constructor when either counter cannot be created, and the readonly
		/// modifier still allows that.
		/// </summary>
		readonly bool enablePerformanceMonitor = true;

		public StatsViewModel()
		{
			try
			{
				cpuCounter = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName, true);
				ramCounter = new PerformanceCounter("Memory", "Available MBytes", true);
			}
			catch (Exception)
			{
				enablePerformanceMonitor = false;
				CpuUsage = "N/A";
				RamUsage = "N/A";
			}
		}

		internal void Update(object sender, CommStatsEventArgs args)
		{
			Completed = args.CompleteProfilesReceived;
			Evicted = args.Evicted;
			DataRate = ByteSizeLib.ByteSize.FromBytes(args.DataRate).ToString();
			BytesReceived = ByteSizeLib.ByteSize.FromBytes(args.BytesReceived).ToString();
			BadPackets = args.BadPackets;
			GoodPackets = args.GoodPackets;

			if (enablePerformanceMonitor)
			{
				// The process counter adds up time across all cores, so it is divided by the core
				// count; for example, 200 on 8 cores shows as 25%.
				var cpu = Convert.ToInt32(cpuCounter.NextValue() / Environment.ProcessorCount);
				var ram = Convert.ToInt32(ramCounter.NextValue());

				CpuUsage = $"{cpu}%";
				RamUsage = $"{ram}Mb";
			}

			// The property setters raise no notifications, so this one Refresh updates every bound
			// value.
			Refresh();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			if (disposing)
			{
				cpuCounter?.Dispose();
				ramCounter?.Dispose();
			}

			disposed = true;
		}
	}
}
