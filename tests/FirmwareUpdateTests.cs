/*
 * Tests the firmware updater's shell and updater view models, which share one EventAggregator. One
 * test posts a ScanSync update to a local HttpListener, one reads devices from a devices.txt
 * beside the test binary, and one hands selected devices to the updater. Progress is watched by
 * subscribing a recorder that signals when a message arrives with Busy false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using FirmwareUpdate.Models;
using FirmwareUpdate.ViewModels;
using JoeScan.Tooling.Models;
using Xunit;

namespace Tests
{
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Keeps every ProgressUpdate in arrival order and sets Ended on a message with Busy false,
        /// so a test can block until an update run ends. Ended must be Reset before waiting on a
        /// second run, or the wait returns at once.
        /// </summary>
        private class ProgressRecorder : IHandle<ProgressUpdate>
        {
            public List<ProgressUpdate> Messages { get; } = new List<ProgressUpdate>();
            public ManualResetEventSlim Ended { get; } = new ManualResetEventSlim();

            public void Handle(ProgressUpdate message)
            {
                Messages.Add(message);
                if (!message.Busy) Ended.Set();
            }
        }

        /// <summary>
        /// The shell wraps the same updater and aggregator that are returned, so a test can drive
        /// the updater directly and still read the shell's state.
        /// </summary>
        private static (EventAggregator, UpdaterViewModel, ShellViewModel) CreateShell()
        {
            var eventAggregator = new EventAggregator();
            var updater = new UpdaterViewModel(eventAggregator, null);
            return (eventAggregator, updater, new ShellViewModel(eventAggregator, updater));
        }

        [Fact]
        public async Task UpdatingAScanSyncPostsTheFileToUploadAndEndsNotBusy()
        {
            var (eventAggregator, updater, shell) = CreateShell();
            var progress = new ProgressRecorder();
            eventAggregator.Subscribe(progress);
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            File.WriteAllText(file, "scansync firmware image");
            // Binding to port 0 lets the system choose a free port. The probe is stopped again so
            // the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Serves one request on a worker thread and returns its method, path and body for
                // the checks made after the update ends.
                var request = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    context.Response.Close();
                    return (context.Request.HttpMethod, context.Request.Url.AbsolutePath, body);
                });

                // IpAddress carries the listener's port after a colon, so the upload reaches this
                // test's random port.
                shell.SelectedResponse = new List<JSDeviceInfo>
                {
                    new JSDeviceInfo { DeviceType = ResponseDeviceType.ScanSync, SerialNumber = 7, IpAddress = "127.0.0.1:" + port }
                };
                updater.UpdateFilePath = file;
                updater.PerformUpdate();

                Assert.True(progress.Ended.Wait(TimeSpan.FromSeconds(30)));
                var (method, path, body) = await request;
                Assert.Equal("POST", method);
                Assert.Equal("/upload", path);
                Assert.Contains("name=\"datafile\"", body);
                Assert.Contains("scansync firmware image", body);
                // The message before the last holds the per-device result; the last one is where
                // the run reports it is no longer busy.
                Assert.Equal("Successfully updated device: 7", progress.Messages[progress.Messages.Count - 2].Message);
                Assert.False(shell.IsBusy);

                // A ScanSync that answers with an HTTP error is reported as failed.
                progress.Ended.Reset();
                // The same listener answers the second upload with status 500. The body is drained
                // first so the upload can finish before the response closes.
                var failing = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    context.Request.InputStream.CopyTo(Stream.Null);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                });
                updater.PerformUpdate();
                Assert.True(progress.Ended.Wait(TimeSpan.FromSeconds(30)));
                await failing;
            }

            // "Internal Server Error" is the reason phrase HttpListener sends for status 500, and
            // the failure message carries it as the reason.
            Assert.Equal("Failed to update 7. Reason: Internal Server Error", progress.Messages[progress.Messages.Count - 2].Message);
            Assert.False(shell.IsBusy);
            File.Delete(file);
        }

        [Fact]
        public async Task ScanListsTheDevicesOfTheDevicesFileSkippingMalformedLines()
        {
            var (_, _, shell) = CreateShell();
            var devicesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");
            // Only the first and last lines have all five fields. The three-field line and the
            // blank line are skipped, which leaves serials 1001 and 2003.
            File.WriteAllLines(devicesFile, new[]
            {
                "ScanHead 1001 192.168.1.10 12346 11.2.0",
                "ScanSync 2002 192.168.1.20",
                "",
                "ScanSync 2003 192.168.1.30 80 2.1.0"
            });
            // Discovery reads the file from beside the test binary, so the file is deleted even
            // when Scan throws.
            try
            {
                await shell.Scan();
            }
            finally
            {
                File.Delete(devicesFile);
            }

            Assert.Equal(new uint[] { 1001, 2003 }, shell.Responses.Select(d => d.SerialNumber));
            Assert.Equal(ResponseDeviceType.ScanSync, shell.Responses[1].DeviceType);
            Assert.False(shell.IsBusy);
        }

        [Fact]
        public void SelectingDevicesHandsThemToTheUpdaterAndANullSelectionKeepsThem()
        {
            var (_, updater, shell) = CreateShell();
            var devices = new List<JSDeviceInfo> { new JSDeviceInfo { SerialNumber = 1 }, new JSDeviceInfo { SerialNumber = 2 } };

            // The shell gives the updater the very list it was handed, and the first entry becomes
            // the single selection.
            shell.SelectedResponse = devices;
            Assert.Same(devices, updater.Devices);
            Assert.Same(devices[0], updater.SingleSelection);
            Assert.True(shell.CanUpdate);

            // A null selection leaves the updater's devices as they were but disables the panel.
            shell.SelectedResponse = null;
            Assert.Same(devices, updater.Devices);
            Assert.False(shell.PanelEnabled);
        }
    }
}
