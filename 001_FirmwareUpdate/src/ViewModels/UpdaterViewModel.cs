/*
 * Picks a firmware file and pushes it to the devices selected in ShellViewModel. PerformUpdate
 * routes by file extension to one of two loops on a worker thread. Scan syncs get an HTTP
 * multipart upload, and scan heads get a raw TCP stream preceded by a 16-byte start command. Both
 * loops report through SendProgressUpdate and EndProgressUpdate, which publish ProgressUpdate
 * messages on the UI thread for ShellViewModel.Handle. Devices and UpdateFilePath must be set
 * before PerformUpdate runs.
 */
using System.Collections.Generic;
using Caliburn.Micro;
using JoeScan.Tooling.Models;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Threading;
using RestSharp;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using MvvmDialogs;
using MvvmDialogs.FrameworkDialogs.MessageBox;
using FirmwareUpdate.Models;

namespace FirmwareUpdate.ViewModels
{
    public class UpdaterViewModel : Screen
    {
        private string updateFilePath;
        public List<JSDeviceInfo> Devices { get => devices; set { devices = value; NotifyOfPropertyChange(() => Devices); } }
        public JSDeviceInfo SingleSelection { get => singleSelection; set { singleSelection = value; NotifyOfPropertyChange(() => SingleSelection); } }

        /// <summary>
        /// Caliburn.Micro uses this guard to enable the PerformUpdate action, so the update stays
        /// unavailable until a file is chosen.
        /// </summary>
        public bool CanPerformUpdate => !string.IsNullOrEmpty(UpdateFilePath);

        /// <summary>
        /// Also raises CanPerformUpdate, since that guard is computed from this path.
        /// </summary>
        public string UpdateFilePath { get => updateFilePath; set { updateFilePath = value; NotifyOfPropertyChange(() => UpdateFilePath); NotifyOfPropertyChange(() => CanPerformUpdate); } }

        private readonly IEventAggregator eventAggregator;
        private readonly IDialogService dialogService;
        private List<JSDeviceInfo> devices;
        private JSDeviceInfo singleSelection;

        public UpdaterViewModel(IEventAggregator eventAggregator, IDialogService dialogService)
        {
            this.eventAggregator = eventAggregator;
            this.dialogService = dialogService;
        }

        public void BrowseForFile()
        {
            // For an executable in ...\tools\bin\Release the candidate start folder is ...\tools.
            // It is used only if its name begins with the prefix below; otherwise the executable's
            // own folder is used.
            var exeRoot = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var parent = Path.GetFullPath(exeRoot + "\\..\\..");
            var initialDirectory = Path.GetFileName(parent).StartsWith("joescan-") ? parent : exeRoot;
            var ofSettings = new MvvmDialogs.FrameworkDialogs.OpenFile.OpenFileDialogSettings()
            {
                    Title = "Pick a Firmware File",
                    InitialDirectory = initialDirectory,
                    Filter = "JS-50 Firmware Files (*.gz)|*.gz|All Files (*.*)|*.*"
            };
            var result = dialogService.ShowOpenFileDialog(this, ofSettings);
            // Only an explicit true from the dialog stores the path, so cancelling keeps any
            // earlier choice.
            if (result == true)
            {
                UpdateFilePath = ofSettings.FileName;
            }
        }

        /// <summary>
        /// Any extension other than .bin, including .gz, goes to the scan heads. The comparison is
        /// case-sensitive, so .BIN goes there too. Each loop runs on the thread pool because it
        /// sleeps and blocks on network I/O.
        /// </summary>
        public async void PerformUpdate()
        {
            if (Path.GetExtension(UpdateFilePath) != ".bin")
            {
                    await Task.Run(UpdateScanHeads).ConfigureAwait(false);
            }
            else
            {
                    await Task.Run(UpdateScanSyncs).ConfigureAwait(false);
            }
        }

        private void UpdateScanSyncs()
        {

            // ToList snapshots the matching devices before the slow loop. The finally ends the
            // progress after every device, whether it succeeded or failed, so the busy view closes
            // between units.
            foreach(var device in Devices.Where(x => x.DeviceType == ResponseDeviceType.ScanSync).ToList())
            {
                try
                {
                    SendProgressUpdate("Updating device: " + device.SerialNumber, 0, 100);
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    // Posts the file as the multipart form field datafile to /upload at the unit's
                    // address over plain HTTP.
                    var client = new RestClient("http://" + device.IpAddress);
                    var request = new RestRequest("/upload");
                    request.RequestFormat = RestSharp.DataFormat.Json;
                    request.Method = Method.POST;
                    request.AddHeader("Content-Type", "multipart/form-data");
                    request.AddFile("datafile", UpdateFilePath);
                    var response = client.Execute(request);
                    // An unreachable unit or an HTTP error does not throw, so it is raised here to
                    // be reported as a failure below.
                    if (!response.IsSuccessful) throw new Exception(response.ErrorMessage ?? response.StatusDescription);
                    SendProgressUpdate("Successfully updated device: " + device.SerialNumber, 100, 100);
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    continue;
                }
                catch(Exception ex)
                {
                    // Shows the reason for ten seconds, then moves on to the next device.
                    SendProgressUpdate("Failed to update " + device.SerialNumber + ". Reason: " + ex.Message, 0, 100);
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                    continue;
                }
                finally
                {
                    EndProgressUpdate();
                }
            }
        }

                /// <summary>
                /// Takes the text before the first dot of FwRevision as the major version. For
                /// example, 10.2.1 gives 10 and fails, 11.0.0 and 12.1 pass, and a non-numeric
                /// major such as beta.1 fails.
                /// </summary>
                private static bool CheckUpdateSafety(JSDeviceInfo device)
                {
                        if(!int.TryParse(device.FwRevision.Split('.')[0], out int majorVersion)) return false;
                        return majorVersion >= 11;
                }

        private void UpdateScanHeads()
        {
            // Unlike the scan syncs, all heads share one busy cycle: progress is ended only after
            // the whole batch and the closing reboot notice.
            var scanHeads = Devices.Where(x => x.DeviceType == ResponseDeviceType.ScanHead).ToList();

            // With no scan heads, All is true, so no warning appears and only the reboot notice
            // runs.
            if(!scanHeads.All(CheckUpdateSafety))
            {
                var settings = new MessageBoxSettings
                {
                    Button = MessageBoxButton.OKCancel,
                    DefaultResult = MessageBoxResult.Cancel,
                    Icon = MessageBoxImage.Exclamation,
                    Caption = "Warning!",
                    MessageBoxText = "One or more scan heads detected with a version older than v11.0.0!\n\n" +
                                        "Scan heads need to be updated to v11.0.0 before updating to any future versions. FAILURE TO DO SO WILL CAUSE SCAN HEAD TO BECOME UNUSABLE!\n\n" +
                                        "Please contact ScanVendor for instructions on how to obtain v11.0.0 firmware, or press 'OK' to continue at your own risk."
                };
                // This runs on a thread-pool thread, so the dialog is shown through the UI
                // dispatcher and its result is returned here. Any answer but OK skips every head
                // without a progress message.
                var result = Application.Current.Dispatcher.Invoke(() => dialogService.ShowMessageBox(this, settings));

                if (result != MessageBoxResult.OK) return;
            }

            foreach (var device in scanHeads)
            {
                try
                {
                    SendProgressUpdate("Updating device: " + device.SerialNumber, 0, 100);
                    Thread.Sleep(TimeSpan.FromSeconds(1));

                    // The client is disposed after each head, so every head gets a fresh
                    // connection.
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Parse(device.IpAddress), device.Port);

                        var stream = client.GetStream();
                        var numBytes = new FileInfo(UpdateFilePath).Length;
                        var magicHeader = 0x0BADC0DE;

                        //Update start command
                        var startCommand = new byte[16];
                        // Bytes 0–3 of the start command hold the header and bytes 8–15 hold the
                        // file length, both most significant byte first; bytes 4–7 stay zero. For
                        // a 5000-byte file, bytes 8–15 are 00 00 00 00 00 00 13 88.
                        Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(magicHeader)), startCommand, 4);
                        Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(numBytes)), 0, startCommand, 8, 8);
                        stream.Write(startCommand, 0, startCommand.Length);

                        //Update data
                        using (var file = File.OpenRead(UpdateFilePath))
                        {
                            var buffer = new byte[2048];
                            int numRead;
                            long total = 0;
                            // Sends the file in reads of up to 2048 bytes and reports bytes sent
                            // against the file size. After the first chunk of a 5000-byte file the
                            // bar shows 2048 of 5000 and the message shows about 41.0%. An empty
                            // file sends only the start command.
                            while ((numRead = file.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                stream.Write(buffer, 0, numRead);
                                total += numRead;
                                SendProgressUpdate(String.Format("Sending update: {0:P1}", (double)total / numBytes), total, numBytes);
                            }
                        }
                        stream.Flush();
                    }
                    // No reply from the head is read, so success here means the bytes were written
                    // without an exception.
                    SendProgressUpdate("Successfully updated device: " + device.SerialNumber, 100, 100);
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
                catch (SocketException ex)
                {
                    // A failure is shown for 10 seconds, then the next head is tried.
                    SendProgressUpdate($"Failed to update {device.SerialNumber}. Error: {ex.SocketErrorCode} Reason: {ex.Message}", 0, 100);
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    // An unreadable file or an unparsable address fails this head the same way.
                    SendProgressUpdate($"Failed to update {device.SerialNumber}. Reason: {ex.Message}", 0, 100);
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
            }
            // Shown once per batch, even if every head failed, then the busy view is ended after
            // six seconds.
            SendProgressUpdate("Please allow ~1 minute for updated scan heads to reboot and reappear on the network", 100, 100);
            Thread.Sleep(TimeSpan.FromSeconds(6));
            EndProgressUpdate();
        }

        /// <summary>
        /// Always marks the view busy. It can be called from the worker loops because
        /// PublishOnUIThread delivers to handlers on the UI thread.
        /// </summary>
        private void SendProgressUpdate(string message, long current, long goal)
        {
            var update = new ProgressUpdate
            {
                Message = message,
                Current = current,
                Goal = goal,
                Busy = true
            };
            eventAggregator.PublishOnUIThread(update);
        }

        /// <summary>
        /// Busy false with zeroed counts and an empty message is what ShellViewModel.Handle turns
        /// into a hidden busy view.
        /// </summary>
        private void EndProgressUpdate()
        {
            var update = new ProgressUpdate
            {
                Message = "",
                Current = 0,
                Goal = 0,
                Busy = false
            };
            eventAggregator.PublishOnUIThread(update);
        }
    }
}
