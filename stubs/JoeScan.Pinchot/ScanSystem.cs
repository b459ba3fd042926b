// Stand-in for the scanner API (namespace JoeScan.Pinchot): the scan system SensorTester drives.
// It keeps the list of simulated heads, "connects" to them in-process, scans them all into one
// queue, reports communication statistics once a second and saves/loads the heads as JSON.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;

namespace JoeScan.Pinchot
{
    public class ScanSystem
    {
        private readonly object sync = new object();
        private readonly List<ScanHead> heads = new List<ScanHead>();
        private readonly ProfileQueue queue = new ProfileQueue();
        private ScanRun run;
        private volatile bool isConnected;
        private Timer statsTimer;
        private short firstColumn;
        private short lastColumn = Simulator.Columns - 1;

        // Statistics since the last Connect; the stopwatch also guards the report.
        private long profilesReceived, evicted, bytesReceived, goodPackets, bytesAtLastReport;
        private readonly Stopwatch sinceLastReport = new Stopwatch();

        public ScanSystem()
        {
            ScanHeads = heads.AsReadOnly();
        }

        public bool CommStatsEnabled { get; set; }

        /// <summary>The heads in the order they were created.</summary>
        public IReadOnlyCollection<ScanHead> ScanHeads { get; }

        public bool IsConnected => isConnected;

        public bool IsScanning => run != null;

        /// <summary>Raised about once a second, on a timer thread, while connected and CommStatsEnabled.</summary>
        public event EventHandler<CommStatsEventArgs> StatsEvent;

        public ScanHead CreateScanHead(uint serialNumber, uint id)
        {
            lock (sync)
            {
                ThrowIfConnected();
                if (heads.Any(h => h.SerialNumber == serialNumber))
                {
                    throw new ArgumentException($"A scan head with serial number {serialNumber} already exists.", nameof(serialNumber));
                }

                if (heads.Any(h => h.ID == id))
                {
                    throw new ArgumentException($"A scan head with ID {id} already exists.", nameof(id));
                }

                var head = new ScanHead(this, serialNumber, id);
                heads.Add(head);
                return head;
            }
        }

        public void RemoveScanHead(ScanHead scanHead)
        {
            lock (sync)
            {
                ThrowIfConnected();
                if (!heads.Remove(scanHead))
                {
                    throw new ArgumentException("The scan head is not part of this system.", nameof(scanHead));
                }

                scanHead.Owner = null;
            }
        }

        public void RemoveAllScanHeads()
        {
            lock (sync)
            {
                ThrowIfConnected();
                heads.ForEach(h => h.Owner = null);
                heads.Clear();
            }
        }

        /// <summary>Returns the heads that did not answer in time; simulated heads always answer.</summary>
        public IReadOnlyCollection<ScanHead> Connect(TimeSpan timeout)
        {
            lock (sync)
            {
                if (isConnected)
                {
                    throw new InvalidOperationException("The scan system is already connected.");
                }

                // The timeout is ignored and every head gets the loopback address in this stub,
                // unlike the real Connect, which waits up to the timeout for heads on the network
                // and leaves each head with the network address it answered from.
                heads.ForEach(h => h.IPAddress = IPAddress.Loopback);
                lock (sinceLastReport)
                {
                    profilesReceived = evicted = bytesReceived = goodPackets = bytesAtLastReport = 0;
                    sinceLastReport.Restart();
                }

                isConnected = true;
                statsTimer = new Timer(ReportStats, null, 1000, 1000);
                return Array.Empty<ScanHead>();
            }
        }

        /// <summary>Stops every scan, the system's and single heads', then disconnects.</summary>
        public void Disconnect()
        {
            ScanHead[] connected;
            lock (sync)
            {
                if (!isConnected)
                {
                    return;
                }

                isConnected = false;
                statsTimer.Dispose();
                connected = heads.ToArray();
            }

            StopScanning();
            foreach (var head in connected)
            {
                head.StopScanning();
            }
        }

        /// <summary>Limits data scans to camera columns first..last (of 0..1455).</summary>
        public void SetColumnRange(short first, short last)
        {
            if (first < 0 || last >= Simulator.Columns || first > last)
            {
                throw new ArgumentOutOfRangeException(nameof(first),
                    $"The column range must satisfy 0 <= first <= last <= {Simulator.Columns - 1} (got {first}..{last}).");
            }

            firstColumn = first;
            lastColumn = last;
        }

        public void StartScanning(double rate, DataFormat format)
        {
            Start(rate, ScanSettings.ForData(format, firstColumn, lastColumn));
        }

        public void StartScanningImage(double rate)
        {
            Start(rate, new ScanSettings { Kind = ScanKind.Image });
        }

        public void StartScanningSubpixel(double rate, SubpixelDataFormat format)
        {
            Start(rate, new ScanSettings { Kind = ScanKind.Subpixel });
        }

        public void StopScanning() => Interlocked.Exchange(ref run, null)?.Stop();

        /// <summary>Waits for the next profile; throws OperationCanceledException when the token is cancelled.</summary>
        public bool TryTakeNextProfile(out Profile profile, CancellationToken token) =>
            queue.TryTake(out profile, Timeout.Infinite, token);

        /// <summary>Writes each head's serial number, ID, configuration, alignment and window.</summary>
        public void SaveScanHeads(FileInfo file)
        {
            var saved = heads.Select(h => new SavedHead
            {
                SerialNumber = h.SerialNumber,
                ID = h.ID,
                Configuration = h.Configuration,
                Alignment = h.Alignment.ToDictionary(pair => pair.Key, pair => pair.Value),
                Window = h.Window.WindowConstraints.ToList(),
            }).ToList();
            File.WriteAllText(file.FullName, JsonConvert.SerializeObject(saved, Formatting.Indented));
        }

        /// <summary>Adds the heads saved in the file, under the same rules as CreateScanHead.</summary>
        public void LoadScanHeads(FileInfo file)
        {
            var saved = JsonConvert.DeserializeObject<List<SavedHead>>(File.ReadAllText(file.FullName));
            foreach (var record in saved ?? new List<SavedHead>())
            {
                var head = CreateScanHead(record.SerialNumber, record.ID);
                if (record.Configuration != null)
                {
                    head.Configure(record.Configuration);
                }

                if (record.Alignment?.Count > 0)
                {
                    head.RestoreAlignment(record.Alignment);
                }

                if (record.Window?.Count > 0)
                {
                    head.SetWindow(new ScanWindow(record.Window));
                }
            }
        }

        /// <summary>Counts one delivered profile and the old profiles dropped to make room for it.</summary>
        internal void Record(int bytes, int evictedProfiles)
        {
            Interlocked.Increment(ref profilesReceived);
            Interlocked.Add(ref bytesReceived, bytes);
            Interlocked.Add(ref goodPackets, Simulator.PacketsFor(bytes));
            Interlocked.Add(ref evicted, evictedProfiles);
        }

        private void Start(double rate, ScanSettings settings)
        {
            lock (sync)
            {
                if (!isConnected)
                {
                    throw new InvalidOperationException("The scan system is not connected.");
                }

                if (run != null)
                {
                    throw new InvalidOperationException("The scan system is already scanning.");
                }

                run = new ScanRun(heads, rate, settings, queue, this);
            }
        }

        private void ThrowIfConnected()
        {
            if (isConnected)
            {
                throw new InvalidOperationException("Scan heads cannot be added or removed while the system is connected.");
            }
        }

        private void ReportStats(object state)
        {
            if (!isConnected || !CommStatsEnabled)
            {
                return;
            }

            CommStatsEventArgs args;
            lock (sinceLastReport)
            {
                long bytes = Interlocked.Read(ref bytesReceived);
                double seconds = sinceLastReport.Elapsed.TotalSeconds;
                sinceLastReport.Restart();
                args = new CommStatsEventArgs
                {
                    CompleteProfilesReceived = Interlocked.Read(ref profilesReceived),
                    Evicted = Interlocked.Read(ref evicted),
                    DataRate = seconds > 0 ? (long)((bytes - bytesAtLastReport) / seconds) : 0,
                    BytesReceived = bytes,
                    BadPackets = 0, // the in-process link never corrupts a packet
                    GoodPackets = Interlocked.Read(ref goodPackets),
                };
                bytesAtLastReport = bytes;
            }

            StatsEvent?.Invoke(this, args);
        }

        private sealed class SavedHead
        {
            public uint SerialNumber { get; set; }
            public uint ID { get; set; }
            public ScanHeadConfiguration Configuration { get; set; }
            public Dictionary<Camera, AlignmentParameters> Alignment { get; set; }
            public List<WindowConstraint> Window { get; set; }
        }
    }
}
