/*
 * Backs the main window: Scan fills Responses with discovered devices, and the selection is handed
 * to the UpdaterViewModel in Details. That updater's progress reports come back through Handle.
 * IsBusy, BusyMessage, NumDone, ToBeDone and IndeterminateLength drive the busy view, set by Scan
 * during discovery and by Handle from each report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using JoeScan.Tooling;
using JoeScan.Tooling.Models;
using AutoUpdaterDotNET;
using FirmwareUpdate.Models;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace FirmwareUpdate.ViewModels
{
        public class ShellViewModel : Screen, IHandle<ProgressUpdate>
        {
                private List<JSDeviceInfo> selectedResponse;

                public List<JSDeviceInfo> SelectedResponse
                {
                        get => selectedResponse;
                        set
                        {
                                selectedResponse = value;
                                // A null list keeps the previous Details.Devices and
                                // SingleSelection. A non-null list replaces both, and
                                // SingleSelection becomes its first device.
                                if(selectedResponse != null)
                                {
                                        Details.Devices = value;
                                        Details.SingleSelection = selectedResponse.First();
                                }
                                // CanUpdate and PanelEnabled are computed from this property, so
                                // their notifications are raised here for the view to re-read
                                // them.
                                NotifyOfPropertyChange(() => SelectedResponse);
                                NotifyOfPropertyChange(() => CanUpdate);
                                NotifyOfPropertyChange(() => PanelEnabled);
                        }
                }

                public IObservableCollection<JSDeviceInfo> Responses { get; set; } = new BindableCollection<JSDeviceInfo>();

                private bool isBusy;
                
        public bool IsBusy
                {
                        get => isBusy;
                        set
                        {
                                isBusy = value;
                                NotifyOfPropertyChange(() => IsBusy);
                        }
                }

                /// <summary>
                /// NumDone out of ToBeDone is the determinate progress, filled by Handle from
                /// ProgressUpdate.Current and Goal. During a scan head upload these count bytes;
                /// otherwise they run from 0 to 100.
                /// </summary>
                private long numDone;

                public long NumDone
                {
                        get => numDone;
                        set
                        {
                                numDone = value;
                                NotifyOfPropertyChange(() => NumDone);
                        }
                }

                private long toBeDone;
                
                public long ToBeDone
                {
                        get => toBeDone;
                        set
                        {
                                toBeDone = value;
                                NotifyOfPropertyChange(() => ToBeDone);
                        }
                }

                private string busyMessage;

                public string BusyMessage
                {
                        get => busyMessage;
                        set
                        {
                                busyMessage = value;
                                NotifyOfPropertyChange(() => BusyMessage);
                        }
                }

                public bool CanUpdate => SelectedResponse != null;

                private bool indeterminateLength;

                /// <summary>
                /// Set only while Scan waits on discovery, when no count is known; Handle clears it
                /// on every report.
                /// </summary>
                public bool IndeterminateLength
                {
                        get => indeterminateLength;
                        set
                        {
                                indeterminateLength = value;
                                NotifyOfPropertyChange(() => IndeterminateLength);
                        }
                }

                public bool CanBootIntoRecoveryMode => SelectedResponse != null;

                public UpdaterViewModel Details { get; }

                public bool PanelEnabled => SelectedResponse != null;

                public static string TitleString => "ScanVendor JS-50 FirmwareUpdate - v" + AssemblyVersionHelper.Version;

                /// <summary>
                /// Subscribing here lets Handle receive the ProgressUpdate messages published by
                /// the updater in Details.
                /// </summary>
                public ShellViewModel(IEventAggregator eventAggregator, UpdaterViewModel details)
                {
                        eventAggregator.Subscribe(this);
                        Details = details;
                        // The self-update starts only when the manifest exists at the fixed
                        // network path. Any exception from the check or the start is ignored, so
                        // the shell still opens.
                        try
                        {
                                if(File.Exists("\\\\fileserver.example\\share\\Tools\\FirmwareUpdate.xml"))
                                {
                                        AutoUpdater.Start("\\\\fileserver.example\\share\\Tools\\FirmwareUpdate.xml", Assembly.GetExecutingAssembly());
                                }
                                
                        }
                        catch(Exception)
                        {
                                
                        }
                }

                /// <summary>
                /// Shows the busy view with an indeterminate bar while the devices are found, then
                /// lists them in Responses.
                /// </summary>
                public async Task Scan()
                {
                        BusyMessage = "Scanning for devices...";
                        IndeterminateLength = true;
                        IsBusy = true;
                        // Discovery runs on the thread pool so the UI can keep drawing the busy
                        // view. When awaited from the UI, the rest of Scan resumes there to change
                        // Responses.
                        var devices = await Task.Run(() => DeviceDiscovery.Discover());
                        Responses.Clear();
                        Responses.AddRange(devices);
                        IsBusy = false;
                        IndeterminateLength = false;
                }

                /// <summary>
                /// Only hides the busy view. Discovery is not cancelled, and when it returns Scan
                /// still replaces Responses and clears the flags.
                /// </summary>
                public void AbortScan()
                {
                        IsBusy = false;
                }
                /// <summary>
                /// Runs on the UI thread because the updater publishes with PublishOnUIThread.
                /// Every report overwrites all fields; EndProgressUpdate's report (Busy false, 0 of
                /// 0, empty message) hides the busy view.
                /// </summary>
                public void Handle(ProgressUpdate message)
                {
                        if (message == null) return;
                        IsBusy = message.Busy;
                        NumDone = message.Current;
                        ToBeDone = message.Goal;
                        BusyMessage = message.Message;
                        // Reports always carry a count, so any indeterminate bar left by Scan is
                        // switched off.
                        IndeterminateLength = false;
                }
        }
}
