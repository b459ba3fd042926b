/*
 * Drives the main window by holding the child view models it is given and turning button actions
 * into calls on the scan system editor. It tracks a ConnectionState whose setter re-announces
 * every derived Can/label property and publishes the new state on the event aggregator. Scan mode
 * changes, head selection and auto-alignment busy status arrive as aggregator messages through the
 * Handle overloads. Connect must run before StartScanning: Connect creates the cancellation token
 * that each Distributor built in StartScanning receives, and Disconnect cancels it. Log level
 * changes are applied to every NLog rule at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using AutoUpdaterDotNET;
using Caliburn.Micro;
using JoeScan.Pinchot;
using JoeScan.Tooling;
using MvvmDialogs;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using MvvmDialogs.FrameworkDialogs.SaveFile;
using NLog;
using NLog.Config;
using SensorTester.Models;


namespace SensorTester.ViewModels
{
	/// <summary>
	/// Subscribed to the event aggregator in the constructor so the three Handle overloads receive
	/// ScanMode, ScanSystemViewModel and AutoAlignmentViewModel messages.
	/// </summary>
	public class ShellViewModel : Screen, IHandle<ScanMode>, IHandle<ScanSystemViewModel>, IHandle<AutoAlignmentViewModel>, IDisposable
	{
		private static readonly ILogger log = LogManager.GetLogger(nameof(SensorTester));

		/// <summary>
		/// Replaced by a new Distributor on each StartScanning, and only the most recent one is
		/// kept here.
		/// </summary>
		private Distributor distributor;
		private LogLevel currentLogLevel;
		private readonly IEventAggregator eventAggregator;
		private ScanMode currentMode;
		/// <summary>
		/// A new source is created on each Connect, and Disconnect cancels it, which is how
		/// Distributors built during that connection see the shutdown.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;
		/// <summary>
		/// Copied from the source at connect time and passed to every Distributor created until the
		/// next Connect.
		/// </summary>
		private CancellationToken token;
		private bool disposed;
		private bool logVisible;
		private Visibility configurationEditorVisibility;
		private ConnectionState state;
		private bool isBusy;

		public IDialogService DialogService { get; }
		public StatsViewModel StatsViewModel { get; }
		public ScanSystemViewModel ScanSystemEditor { get; }
		public EditScanWindowViewModel ScanWindowEditor { get; }
		public EditAlignmentViewModel AlignmentEditor { get; }
		public EditConfigurationViewModel ConfigurationEditor { get; }
		public ScanModeViewModel ScanMode { get; }
		public LivePointDataViewModel LivePointData { get; }
		public LiveImageDataViewModel LiveImageData { get; }
		public SubPixelDataViewModel SubPixels { get; }
		public LaserReturnIntensityViewModel LaserReturnIntensity { get; }
		public AutoAlignmentViewModel AutoAlignment { get; }
		public bool LogVisible
		{
			get => logVisible;
			set
			{
				logVisible = value;
				NotifyOfPropertyChange(() => LogVisible);
			}
		}

		public Visibility ScanWindowEditorVisibility
		{
			get => scanWindowEditorVisibility;
			set
			{
				scanWindowEditorVisibility = value;
				NotifyOfPropertyChange(() => ScanWindowEditorVisibility);
			}
		}
		public Visibility AlignmentEditorVisibility
		{
			get => alignmentEditorVisibility;
			set
			{
				alignmentEditorVisibility = value;
				NotifyOfPropertyChange(() => AlignmentEditorVisibility);
			}
		}
		public Visibility ConfigurationEditorVisibility
		{
			get => configurationEditorVisibility;
			set
			{
				configurationEditorVisibility = value;
				NotifyOfPropertyChange(() => ConfigurationEditorVisibility);
			}
		}
		/// <summary>
		/// Every button property below is derived from this value, so the setter re-raises each of
		/// them and then publishes the new state on the aggregator for other subscribers.
		/// </summary>
		public ConnectionState State
		{
			get => state;
			set
			{
				state = value;
				NotifyOfPropertyChange(() => State);
				NotifyOfPropertyChange(() => CanConnect);
				NotifyOfPropertyChange(() => CanStartScanning);
				NotifyOfPropertyChange(() => ConnectButtonString);
				NotifyOfPropertyChange(() => StartButtonString);
				NotifyOfPropertyChange(() => CanLoadActiveHeads);
				NotifyOfPropertyChange(() => Connected);
				NotifyOfPropertyChange(() => Scanning);
				eventAggregator.PublishOnBackgroundThread(State);
			}
		}
		/// <summary>
		/// Updated only through Handle(ScanMode); it gates which scan path StartScanning takes and
		/// which mode-specific controls are enabled.
		/// </summary>
		public ScanMode CurrentMode
		{
			get => currentMode;
			set
			{
				currentMode = value;
				NotifyOfPropertyChange(nameof(CurrentMode));
				NotifyOfPropertyChange(() => CanLoadAlignmentFixture);
				NotifyOfPropertyChange(() => CanStartScanning);
				NotifyOfPropertyChange(() => CanEnableContinualAlignment);
				NotifyOfPropertyChange(() => CanShowLsf);
			}
		}
		/// <summary>
		/// Setting this changes the live NLog configuration, not just the bound value.
		/// </summary>
		public LogLevel CurrentLogLevel
		{
			get => currentLogLevel;
			set
			{
				currentLogLevel = value;
				NotifyOfPropertyChange(() => CurrentLogLevel);
				SetLevelForAllRules(value);
			}
		}
		public bool ShowLsf
		{
			get => LivePointData.ShowLsf;
			set => LivePointData.ShowLsf = value;
		}

		public bool ContinualAlignmentUpdate
		{
			get => AutoAlignment.ContinualAlignmentUpdate;
			set => AutoAlignment.ContinualAlignmentUpdate = value;
		}

		public bool IsBusy
		{
			get => isBusy;
			set
			{
				isBusy = value;
				NotifyOfPropertyChange(() => CanConnect);
				NotifyOfPropertyChange(() => CanStartScanning);
			}
		}
		/// <summary>
		/// True in Disconnected or Connected and false while Scanning, so the connect button is
		/// locked during a scan.
		/// </summary>
		public bool CanConnect => State == ConnectionState.Disconnected || State == ConnectionState.Connected;
		/// <summary>
		/// Scanning needs a connection and is blocked in AutoAlignment mode.
		/// </summary>
		public bool CanStartScanning => Connected && CurrentMode != Models.ScanMode.AutoAlignment;
		public string ConnectButtonString => Connected ? "Disconnect" : "Connect";
		/// <summary>
		/// Follows CanConnect, so Connected shows "Start Scanning" and Scanning shows "Stop
		/// Scanning".
		/// </summary>
		public string StartButtonString => CanConnect ? "Start Scanning" : "Stop Scanning";
		/// <summary>
		/// Scanning counts as connected, which keeps the connect button reading "Disconnect" during
		/// a scan.
		/// </summary>
		public bool Connected => State == ConnectionState.Connected || State == ConnectionState.Scanning;
		public bool Scanning => State == ConnectionState.Scanning;
		public bool CanLoadActiveHeads => !Connected;
		public bool CanLoadAlignmentFixture => CurrentMode == Models.ScanMode.AutoAlignment;
		public bool CanEnableContinualAlignment => CurrentMode == Models.ScanMode.AutoAlignment;
		public bool CanShowLsf => CurrentMode == Models.ScanMode.Data;
		public static string TitleString => "JoeScan JS-50 SensorTester - v" + AssemblyVersionHelper.Version;
		private Visibility scanWindowEditorVisibility = Visibility.Collapsed;
		private Visibility alignmentEditorVisibility = Visibility.Collapsed;
		public ShellViewModel(IDialogService dialogService, IEventAggregator eventAggregator, StatsViewModel statsViewModel, ScanSystemViewModel scanSystemViewModel, EditScanWindowViewModel scanWindowViewModel, EditAlignmentViewModel alignmentViewModel, EditConfigurationViewModel configurationEditor, ScanModeViewModel scanMode, LivePointDataViewModel livePointData, LiveImageDataViewModel liveImageData, SubPixelDataViewModel subPixels, LaserReturnIntensityViewModel laserReturnIntensity, AutoAlignmentViewModel autoAlignmentViewModel)
		{
			DialogService = dialogService;
			StatsViewModel = statsViewModel;
			ScanSystemEditor = scanSystemViewModel;
			ScanWindowEditor = scanWindowViewModel;
			AlignmentEditor = alignmentViewModel;
			ConfigurationEditor = configurationEditor;
			ScanMode = scanMode;
			LivePointData = livePointData;
			LiveImageData = liveImageData;
			SubPixels = subPixels;
			LaserReturnIntensity = laserReturnIntensity;
			AutoAlignment = autoAlignmentViewModel;

			log.Debug("Lifecycle: ShellViewModel created.");
			// Assigned before Subscribe so the field is set before any message can reach a
			// handler, and before the State setter could use it.
			this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
			eventAggregator.Subscribe(this);

			// Initialize member variables
			LogVisible = false;
			// Goes through the setter, so every logging rule starts at Info and above.
			CurrentLogLevel = LogLevel.Info;
			// Sets the mode on the child view model; this class's own CurrentMode changes only
			// when a ScanMode message arrives.
			ScanMode.CurrentMode = Models.ScanMode.Data;

			// The update check starts only when the update manifest file exists, and any exception
			// is swallowed so startup goes on without it.
			try
			{
				var path = @"\\updates.example\tools\SensorTester.xml";
				if (File.Exists(path))
				{
					AutoUpdater.Start(path, Assembly.GetExecutingAssembly());
				}
			}
			catch
			{
				// ignored
			}
		}
		/// <summary>
		/// Any state other than Disconnected, including Scanning, leads to Disconnect.
		/// </summary>
		public void ConnectDisconnect()
		{
			if (State == ConnectionState.Disconnected)
			{
				Connect();
			}
			else
			{
				Disconnect();
			}
		}
		/// <summary>
		/// Any state other than Connected or Scanning throws, so callers rely on CanStartScanning
		/// to keep the action disabled.
		/// </summary>
		public void StartStopScanning()
		{
			switch (State)
			{
				case ConnectionState.Connected:
					StartScanning();
					break;
				case ConnectionState.Scanning:
					StopScanning();
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		public void SaveActiveHeads()
		{
			var settings = new SaveFileDialogSettings
			{
				Title = "Save Active Heads As...",
				InitialDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
				Filter = SensorTester.Properties.Resources.ShellViewModel_SaveEnvironment_JSON_files____json____json,
				FilterIndex = 1,
				OverwritePrompt = true,
				CheckFileExists = false
			};

			var success = DialogService.ShowSaveFileDialog(this, settings);

			// The dialog result is a nullable bool, and both false and null are treated as a
			// cancel.
			if (success != true)
			{
				return;
			}

			try
			{
				ScanSystemEditor.SaveToFile(new FileInfo(settings.FileName));
			}
			catch (Exception ex)
			{
				var errorMsg = $"{ex.GetType()} caught trying to save scan heads to file: {ex.Message}";
				DialogService.ShowMessageBox(this, errorMsg, $"{ex.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				log.Error(errorMsg);
			}
		}

		public void LoadActiveHeads()
		{
			var settings = new OpenFileDialogSettings
			{
				Title = "Load Active Heads...",
				InitialDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
				Filter = SensorTester.Properties.Resources.ShellViewModel_SaveEnvironment_JSON_files____json____json,
				FilterIndex = 1,
				CheckFileExists = false
			};

			var success = DialogService.ShowOpenFileDialog(this, settings);
			// The dialog settings do not require an existing file, so existence is checked here
			// before anything is cleared.
			if (success != true || !File.Exists(settings.FileName))
			{
				return;
			}

			// The current heads are cleared before loading, so a file that fails to load leaves
			// the list empty.
			ScanSystemEditor.RemoveAll();

			try
			{
				ScanSystemEditor.LoadFromFile(new FileInfo(settings.FileName));
			}
			catch (Exception ex)
			{
				var errorMsg = $"{ex.GetType()} caught trying to load scan heads from file: {ex.Message}";
				DialogService.ShowMessageBox(this, errorMsg, $"{ex.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				log.Error(errorMsg);
			}
		}

		public void LoadAlignmentFixture()
		{
			AutoAlignment.OpenFixture();
		}

		public void ShowWindowEditor()
		{
			// A toggle: Collapsed or Hidden becomes Visible, and Visible becomes Collapsed.
			ScanWindowEditorVisibility = ScanWindowEditorVisibility == Visibility.Collapsed || ScanWindowEditorVisibility == Visibility.Hidden ? Visibility.Visible : Visibility.Collapsed;
		}
		public void ShowAlignmentEditor()
		{
			AlignmentEditorVisibility = AlignmentEditorVisibility == Visibility.Collapsed || AlignmentEditorVisibility == Visibility.Hidden ? Visibility.Visible : Visibility.Collapsed;
		}
		public void ShowConfigurationEditor()
		{
			ConfigurationEditorVisibility = ConfigurationEditorVisibility == Visibility.Collapsed || ConfigurationEditorVisibility == Visibility.Hidden ? Visibility.Visible : Visibility.Collapsed;
		}

		public void SetLevel(string level)
		{
			// Takes an NLog level name, and the CurrentLogLevel setter applies the result to every
			// logging rule.
			CurrentLogLevel = LogLevel.FromString(level);
		}

		private void Connect()
		{
			IsBusy = true;

			try
			{
				// If the system is still connected, it is disconnected first and then polled every
				// 250 ms until IsConnected clears, blocking the calling thread with no timeout.
				if (ScanSystemEditor.ScanSystem.IsConnected)
				{
					ScanSystemEditor.Disconnect();
				}

				while (ScanSystemEditor.ScanSystem.IsConnected)
				{
					Thread.Sleep(250);
				}

				cancellationTokenSource = new CancellationTokenSource();
				token = cancellationTokenSource.Token;

				// Subscribed on each connect and removed in Disconnect. A failed connect leaves
				// it subscribed, so it is removed first, or Update runs more than once per stats
				// event.
				ScanSystemEditor.ScanSystem.StatsEvent -= StatsViewModel.Update;
				ScanSystemEditor.ScanSystem.StatsEvent += StatsViewModel.Update;

				var startupTimeout = TimeSpan.FromSeconds(3);
				// Returns the heads that did not respond within 3 seconds, so an empty collection
				// means every head connected.
				var unreachable = ScanSystemEditor.Connect(startupTimeout);

				if (unreachable.Count.Equals(0))
				{
					State = ConnectionState.Connected;
					foreach (var head in ScanSystemEditor.ScanSystem.ScanHeads)
					{
						log.Info($"Connected to {head.SerialNumber} with IP {head.IPAddress}");
					}
				}
				else
				{
					State = ConnectionState.Disconnected;
					// For example, two unreachable heads with serials 1234 and 5678 are shown as
					// "1234, 5678".
					var serialNumbers = string.Join(", ", unreachable.Select(h => h.SerialNumber.ToString()));

					DialogService.ShowMessageBox(this, "Failed to connect to scan heads: " + serialNumbers, "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				}
			}
			catch (SocketException ex)
			{
				// The SocketException path adds a hint about head IP addresses, and neither catch
				// changes State.
				var errorMsg = $"{ex.GetType()} caught trying to connect to scan heads: {ex.Message}";
				DialogService.ShowMessageBox(this, errorMsg + "\r\nVerify all scan heads listed under \"Active Heads\" have an IP address and are connected to the network.", $"{ex.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				log.Error(errorMsg);
			}
			catch (Exception ex)
			{
				var errorMsg = $"{ex.GetType()} caught trying to connect to scan heads: {ex.Message}";
				DialogService.ShowMessageBox(this, errorMsg, $"{ex.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				log.Error(errorMsg);
			}

			// Reached after success and after both caught failures, so the busy flag is cleared
			// once the attempt ends.
			IsBusy = false;
		}

		private void Disconnect()
		{
			// The handler is detached before cancelling so no stats update arrives after the
			// disconnect starts, and cancelling stops the current Distributors through their
			// token.
			ScanSystemEditor.ScanSystem.StatsEvent -= StatsViewModel.Update;
			cancellationTokenSource?.Cancel();

			try
			{
				ScanSystemEditor.Disconnect();
			}
			catch (Exception ex)
			{
				var errorMsg = $"{ex.GetType()} caught trying to start disconnect: {ex.Message}";
				DialogService.ShowMessageBox(this, errorMsg, $"{ex.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				log.Error(errorMsg);
			}

			// Set even when the disconnect threw, so the UI returns to Disconnected in every case.
			State = ConnectionState.Disconnected;
		}

		private void StartScanning()
		{
			try
			{
				// Image and LaserReturnIntensity both need a selected head, and
				// LaserReturnIntensity then continues through the Data setup. Each path configures
				// its view, creates a Distributor with the current token and starts the matching
				// stream.
				switch (CurrentMode)
				{
					case Models.ScanMode.Image:
						if (!ScanSystemEditor.HeadIsSelected)
						{
							throw new Exception("Scan head is not selected.");
						}

						distributor = new Distributor(ScanSystemEditor.ScanSystem, eventAggregator, token);
						LiveImageData.ActiveScanHead = ScanSystemEditor.SelectedActiveHead;
						LiveImageData.Configure(ScanSystemEditor.ScanSystem.ScanHeads.Where(s => s.Enabled));
						ScanSystemEditor.ScanSystem.StartScanningImage(2.0);

						break;
					case Models.ScanMode.LaserReturnIntensity:
						if (!ScanSystemEditor.HeadIsSelected)
						{
							throw new Exception("Scan head is not selected.");
						}
						goto case Models.ScanMode.Data;
					case Models.ScanMode.Data:
						LaserReturnIntensity.ActiveScanHead = ScanSystemEditor.SelectedActiveHead;
						// The column range from the scan data settings is narrowed to short before
						// it is sent to the scan system.
						ScanSystemEditor.ScanSystem.SetColumnRange((short)ScanMode.ScanDataSettings.FirstColumn, (short)ScanMode.ScanDataSettings.LastColumn);
						LivePointData.Configure(ScanSystemEditor.ScanSystem.ScanHeads.Where(s => s.Enabled));
						distributor = new Distributor(ScanSystemEditor.ScanSystem, eventAggregator, token);
						ScanSystemEditor.ScanSystem.StartScanning(ScanMode.ScanDataSettings.ScanRate, ScanMode.ScanDataSettings.ActiveResolution);

						break;
					case Models.ScanMode.SubPixel:
						SubPixels.Configure(ScanSystemEditor.ScanSystem.ScanHeads.Where(s => s.Enabled));
						distributor = new Distributor(ScanSystemEditor.ScanSystem, eventAggregator, token);
						ScanSystemEditor.ScanSystem.StartScanningSubpixel(ScanMode.ScanDataSettings.ScanRate, SubpixelDataFormat.Subpixel);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				// Reached only when the start call returned, so any exception above leaves State
				// at Connected.
				State = ConnectionState.Scanning;
			}
			catch (Exception ex)
			{
				var errorMsg = $"{ex.GetType()} caught trying to start scanning: {ex.Message}";
				DialogService.ShowMessageBox(this, errorMsg, $"{ex.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				log.Error(errorMsg);
			}
		}
		private void StopScanning()
		{
			// When the system reports it is not scanning, no stop is sent and State is left as it
			// is.
			if (ScanSystemEditor.ScanSystem.IsScanning)
			{
				ScanSystemEditor.ScanSystem.StopScanning();
				State = ConnectionState.Connected;
			}
		}

		private static void SetLevelForAllRules(LogLevel level)
		{
			foreach (var rule in LogManager.Configuration.LoggingRules)
			{
				// Enables the level and every more severe level up to Off, e.g. Warn turns on Warn,
				// Error and Fatal.
				rule.SetLoggingLevels(level, LogLevel.Off);
			}

			// Already created loggers, including the static log field, pick up the changed rule
			// levels only after this call.
			LogManager.ReconfigExistingLoggers();
		}

		public void Handle(ScanMode message)
		{
			CurrentMode = message;
		}

		/// <summary>
		/// Throws when the message is null or carries no selected head, so only a real selection is
		/// passed on.
		/// </summary>
		public void Handle(ScanSystemViewModel scanSystemViewModel)
		{
			if (scanSystemViewModel?.SelectedActiveHead is null)
			{
				throw new ArgumentNullException(nameof(scanSystemViewModel));
			}

			var head = scanSystemViewModel.SelectedActiveHead;

			// The one selected head is pushed to all six consumers in a single chained assignment.
			ScanWindowEditor.ScanHead = AlignmentEditor.ScanHead = ConfigurationEditor.ScanHead = LaserReturnIntensity.ActiveScanHead = LiveImageData.ActiveScanHead = AutoAlignment.ScanHead = head;
			AutoAlignment.ScanSystem = scanSystemViewModel.ScanSystem;
		}
		public void Handle(AutoAlignmentViewModel autoAlignmentViewModel)
		{
			// A null message counts as not busy.
			IsBusy = autoAlignmentViewModel?.IsBusy ?? false;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Only the cancellation source is released, and later calls return at once because of the
		/// disposed flag.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			if (disposing)
			{
				cancellationTokenSource?.Dispose();
			}

			disposed = true;
		}
		protected override void OnViewLoaded(object view)
		{
			// With fewer than two entries nothing is loaded; otherwise the second entry is loaded
			// as a heads file once the view has loaded, and any failure is shown and logged.
			var args = AppBootstrapper.GetCommandLineParams();
			if (args.Length < 2)
			{
				return;
			}

			try
			{
				ScanSystemEditor.LoadFromFile(new FileInfo(args[1]));
			}
			catch (Exception ex)
			{
				var errorMsg = $"{ex.GetType()} caught trying to load scan heads from file: {ex.Message}";
				DialogService?.ShowMessageBox(this, errorMsg, $"{ex.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
				log.Error(errorMsg);
			}
		}
	}
}
