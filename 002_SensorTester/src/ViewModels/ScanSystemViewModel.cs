/*
 * Drives the main screen: it owns one ScanSystem created with communication statistics enabled,
 * and lets the user add heads by serial number, remove them, connect, disconnect, and save or load
 * the head list. The head list shown to the view is rebuilt on every read, so each operation that
 * changes the system raises notification for ActiveHeads. The view model subscribes to the event
 * aggregator; when an edit view model is published with its SaveAllRequest flag set, the
 * alignment, configuration or window of that view model's head is copied to every head in the
 * system. Selection changes are published on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using JoeScan.Pinchot;
using MvvmDialogs;
using NLog;
using System.IO;
using System.Linq;
using System.Threading;

namespace SensorTester.ViewModels
{
    /// <summary>
    /// View model that controls the main user interface for SensorTester.
    /// </summary>
    public class ScanSystemViewModel : Screen, IHandle<EditAlignmentViewModel>, IHandle<EditConfigurationViewModel>,
        IHandle<EditScanWindowViewModel>
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IWindowManager windowManager;
        private readonly IDialogService dialogService;
        private readonly IEventAggregator eventAggregator;
        private string addableScanner;
        private ScanHead selectedActiveHead;

        /// <summary>
        /// A new BindableCollection is built on every get, so changes in ScanSystem reach the view
        /// only when ActiveHeads notification is raised.
        /// </summary>
        public IObservableCollection<ScanHead> ActiveHeads => GetActiveHeads();

        public ScanSystem ScanSystem { get; }

        public ScanHead SelectedActiveHead
        {
            get => selectedActiveHead;
            set
            {
                selectedActiveHead = value;
                NotifyOfPropertyChange(() => SelectedActiveHead);
                NotifyOfPropertyChange(() => CanRemove);
                NotifyOfPropertyChange(() => HeadIsSelected);
                // Publishes this view model so other subscribers can follow the selected head.
                eventAggregator.PublishOnBackgroundThread(this);
            }
        }

        public bool HeadIsSelected => ScanSystem.ScanHeads.Count != 0 && SelectedActiveHead != null;

        public string AddableScanner
        {
            get => addableScanner;
            set
            {
                addableScanner = value;

                NotifyOfPropertyChange(() => AddableScanner);
                NotifyOfPropertyChange(() => CanAdd);
            }
        }

        /// <summary>
        /// Text must parse as a uint, so "12345" passes while "" or "-1" do not, and heads can be
        /// added only while disconnected.
        /// </summary>
        public bool CanAdd => uint.TryParse(AddableScanner, out _) && !ScanSystem.IsConnected;

        public bool CanRemove => SelectedActiveHead != null && !ScanSystem.IsConnected;

        /// <summary>
        /// Static false keeps any Discover action disabled.
        /// </summary>
        public static bool CanDiscover => false;

        public ScanSystemViewModel(IWindowManager windowManager, IDialogService dialogService, IEventAggregator eventAggregator)
        {
            this.windowManager = windowManager;
            this.dialogService = dialogService;
            this.eventAggregator = eventAggregator;
            eventAggregator?.Subscribe(this);
            AddableScanner = "";
            ScanSystem = new ScanSystem { CommStatsEnabled = true };
        }

        public void Add()
        {
            // The new head's ID is one more than the highest existing ID, or 0 when none exist.
            // Example: IDs 0 and 3 give 4, and a phase offset of 4 * 1000 = 4000.
            uint maxId;
            if (ScanSystem == null || ScanSystem.ScanHeads.Count == 0)
            {
                maxId = 0;
            }
            else
            {
                maxId = ScanSystem.ScanHeads.Select(s => s.ID).Max() + 1;
            }

            try
            {
                var scanHead = ScanSystem.CreateScanHead(uint.Parse(AddableScanner),
                    maxId);
                var configuration = new ScanHeadConfiguration() { ScanPhaseOffset = maxId * 1000 };
                scanHead.Configure(configuration);
                // New heads start with zero alignment and the cable upstream.
                scanHead.SetAlignment(0.0, 0.0, 0.0, ScanHeadOrientation.CableIsUpstream);
                AddableScanner = "";
                NotifyOfPropertyChange(() => ActiveHeads);
                SelectedActiveHead = scanHead;
            }
            catch (Exception e) when (e is InvalidOperationException || e is ArgumentException)
            {
                ShowErrorMessage("Failed to add scan head: " + AddableScanner, e);
            }
        }

        public void Remove()
        {
            // The index is captured before removal so a neighbour can be selected. Example with A,
            // B, C: removing A (0) selects B, removing B (1) selects C at the same index, and
            // removing C (2) equals the new count and selects B as the last.
            var index = ActiveHeads.IndexOf(SelectedActiveHead);
            ScanSystem.RemoveScanHead(SelectedActiveHead);
            if (ActiveHeads.Count == 0)
            {
                SelectedActiveHead = null;
            }
            else if (index == 0)
            {
                SelectedActiveHead = ActiveHeads[0];
            }
            else if (index == ActiveHeads.Count)
            {
                SelectedActiveHead = ActiveHeads.Last();
            }
            else
            {
                SelectedActiveHead = ActiveHeads[index];
            }
            NotifyOfPropertyChange(() => ActiveHeads);
            NotifyOfPropertyChange(() => SelectedActiveHead);
        }

        public void AddableScannerKeyDown(object keyArgs)
        {
            // Pressing Enter in the serial-number box acts like the Add button when adding is
            // allowed.
            if (keyArgs is KeyEventArgs e && e.Key == Key.Return && e.IsDown && CanAdd)
            {
                Add();
            }
        }

        public IReadOnlyCollection<ScanHead> Connect(TimeSpan connectTimeout)
        {
            // After connecting, the head list and CanRemove are refreshed because removal is
            // disabled while connected.
            var retVal = ScanSystem.Connect(connectTimeout);
            NotifyOfPropertyChange(() => ActiveHeads);
            NotifyOfPropertyChange(() => CanRemove);
            return retVal;
        }

        public void Disconnect()
        {
            ScanSystem.Disconnect();

            // Polls every 100 ms, blocking the calling thread until the system reports it is
            // disconnected.
            while (ScanSystem.IsConnected)
                Thread.Sleep(100);

            //The Disconnect has completed, we can now update the
            //ActiveHeads binding.
            NotifyOfPropertyChange(() => ActiveHeads);
            NotifyOfPropertyChange(() => CanRemove);
        }

        public void SaveToFile(FileInfo fileInfo)
        {
            ScanSystem.SaveScanHeads(fileInfo);
        }

        public void LoadFromFile(FileInfo fileInfo)
        {
            // After loading, the first head is selected, so the file is expected to hold at least
            // one head.
            ScanSystem.LoadScanHeads(fileInfo);
            NotifyOfPropertyChange(() => ActiveHeads);
            SelectedActiveHead = ActiveHeads.First();
        }

        public void RemoveAll()
        {
            // No notifications are raised here, so the view keeps its old list until something
            // else refreshes ActiveHeads.
            ScanSystem.RemoveAllScanHeads();
        }

        private IObservableCollection<ScanHead> GetActiveHeads()
        {
            var result = new BindableCollection<ScanHead>();
            foreach (var head in ScanSystem.ScanHeads)
            {
                result.Add(head);
            }
            return result;
        }

        private void SetAlignmentAll(AlignmentParameters alignment)
        {
            // Each head is handled separately, so a failure on one is reported and the loop goes
            // on to the rest.
            foreach (var scanHead in ScanSystem.ScanHeads)
            {
                try
                {
                    scanHead.SetAlignment(alignment);
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    ShowErrorMessage($"Failed to set alignment on scan head {scanHead.ID}", e);
                }
            }
        }

        private void SetConfigurationAll(ScanHeadConfiguration configuration)
        {
            foreach (var scanHead in ScanSystem.ScanHeads)
            {
                try
                {
                    scanHead.Configure(configuration);
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    ShowErrorMessage($"Failed to set configuration on scan head {scanHead.ID}", e);
                }
            }
        }

        private void SetWindowAll(ScanWindow window)
        {
            foreach (var scanHead in ScanSystem.ScanHeads)
            {
                try
                {
                    scanHead.SetWindow(window);
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    ShowErrorMessage($"Failed to set window on scan head {scanHead.ID}", e);
                }
            }
        }

        private void ShowErrorMessage(string message, Exception e)
        {
            // The message box shows the exception type as its title, and the full exception goes
            // to the log.
            dialogService.ShowMessageBox(this, message, $"{e.GetType()}", MessageBoxButton.OK, MessageBoxImage.Error);
            Log.Error(e);
        }

        #region Event Handlers

        public void Handle(EditAlignmentViewModel editAlignmentViewModel)
        {
            if (editAlignmentViewModel == null) { throw new ArgumentNullException(nameof(editAlignmentViewModel)); }
            // Publications without the save-all flag are ignored; the alignment copied is the
            // value of the first entry in the source head's Alignment.
            if (!editAlignmentViewModel.SaveAllRequest) { return; }
            SetAlignmentAll(editAlignmentViewModel.ScanHead.Alignment.First().Value);
        }

        public void Handle(EditConfigurationViewModel editConfigurationViewModel)
        {
            if (editConfigurationViewModel == null) { throw new ArgumentNullException(nameof(editConfigurationViewModel)); }
            if (!editConfigurationViewModel.SaveAllRequest) { return; }
            // The source head's configuration object is passed to Configure on every head,
            // including the source itself.
            SetConfigurationAll(editConfigurationViewModel.ScanHead.Configuration);
        }

        public void Handle(EditScanWindowViewModel editScanWindowViewModel)
        {
            if (editScanWindowViewModel == null) { throw new ArgumentNullException(nameof(editScanWindowViewModel)); }
            if (!editScanWindowViewModel.SaveAllRequest) { return; }
            // The source head's scan window is applied to every head in the system.
            SetWindowAll(editScanWindowViewModel.ScanHead.Window);
        }

        #endregion Event Handlers
    }
}
