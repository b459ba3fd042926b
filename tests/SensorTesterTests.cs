/*
 * Drives the sensor tester's view models and models against scan systems built with null
 * collaborators and one EventAggregator. The tests cover head list editing with save and load, the
 * profile distributor, subpixel plotting, fixture reading, the auto alignment fit, orientation
 * mirroring, and the scan window, configuration and alignment editors. Tests that scan connect
 * with a 3 second timeout and disconnect before the final checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Caliburn.Micro;
using JoeScan.Pinchot;
using SensorTester.Models;
using SensorTester.Models.AutoAlignment;
using SensorTester.ViewModels;
using Xunit;

namespace Tests
{
    public class SensorTesterTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets a fresh
        /// aggregator and no subscriptions carry over.
        /// </summary>
        private readonly EventAggregator eventAggregator = new EventAggregator();

        /// <summary>
        /// Adds each serial through AddableScanner and Add, the same path the UI uses. IDs are
        /// handed out as 0, 1, 2 in order, and the last head added is the one selected.
        /// </summary>
        private ScanSystemViewModel CreateScanSystem(params string[] serialNumbers)
        {
            var scanSystem = new ScanSystemViewModel(null, null, eventAggregator);
            foreach (var serialNumber in serialNumbers)
            {
                scanSystem.AddableScanner = serialNumber;
                scanSystem.Add();
            }

            return scanSystem;
        }

        /// <summary>
        /// Profiles arrive on the distributor's thread while the test reads Count, so both sides
        /// lock the list.
        /// </summary>
        private class ProfileRecorder : IHandle<Profile>
        {
            public List<Profile> Profiles { get; } = new List<Profile>();

            public void Handle(Profile message)
            {
                lock (Profiles) Profiles.Add(message);
            }

            public int Count
            {
                get { lock (Profiles) return Profiles.Count; }
            }
        }

        [Fact]
        public void HeadListAddsRemovesSavesAndLoadsHeads()
        {
            var scanSystem = CreateScanSystem("1001", "1002", "1003");
            // Three heads get IDs 0 to 2. After each add the new head is selected and the entry
            // text is cleared.
            Assert.Equal(new uint[] { 0, 1, 2 }, scanSystem.ActiveHeads.Select(h => h.ID));
            Assert.Equal(1003u, scanSystem.SelectedActiveHead.SerialNumber);
            Assert.Equal("", scanSystem.AddableScanner);

            // Removing ID 1 (serial 1002) moves the selection to serial 1003. The next add gets ID
            // 3, not 1, so IDs are not reused.
            scanSystem.SelectedActiveHead = scanSystem.ActiveHeads[1];
            scanSystem.Remove();
            Assert.Equal(1003u, scanSystem.SelectedActiveHead.SerialNumber);
            scanSystem.AddableScanner = "1004";
            scanSystem.Add();
            Assert.Equal(3u, scanSystem.SelectedActiveHead.ID);

            var file = new FileInfo(Path.GetTempFileName());
            // Only the newest head gets a custom window, so reading a Y1 of 20 after loading shows
            // that per-head windows survive the file.
            scanSystem.SelectedActiveHead.SetWindow(ScanWindow.CreateScanWindowRectangular(20, -10, -5, 5));
            scanSystem.SaveToFile(file);
            var loaded = CreateScanSystem();
            loaded.LoadFromFile(file);
            file.Delete();

            // Loading keeps each serial with its ID, including the gap that removal left, and
            // selects the first head. It also reads back a ScanPhaseOffset of 3000, which the test
            // never set.
            Assert.Equal(new uint[] { 1001, 1003, 1004 }, loaded.ActiveHeads.Select(h => h.SerialNumber));
            Assert.Equal(new uint[] { 0, 2, 3 }, loaded.ActiveHeads.Select(h => h.ID));
            Assert.Equal(1001u, loaded.SelectedActiveHead.SerialNumber);
            Assert.Equal(3000, loaded.ActiveHeads[2].Configuration.ScanPhaseOffset);
            Assert.Equal(20, loaded.ActiveHeads[2].Window.WindowConstraints[0].Y1);
        }

        [Fact]
        public void ASerialNumberThatIsNotANumberCannotBeAdded()
        {
            var scanSystem = CreateScanSystem();
            // "12a" is refused while "12" is accepted.
            scanSystem.AddableScanner = "12a";
            Assert.False(scanSystem.CanAdd);
            scanSystem.AddableScanner = "12";
            Assert.True(scanSystem.CanAdd);
        }

        [Fact]
        public void DistributorDeliversProfilesOfEveryHeadUntilCancelled()
        {
            var scanSystem = CreateScanSystem("1001", "1002");
            var recorder = new ProfileRecorder();
            eventAggregator.Subscribe(recorder);
            Assert.Empty(scanSystem.Connect(TimeSpan.FromSeconds(3)));
            var cancellation = new CancellationTokenSource();
            scanSystem.ScanSystem.StartScanning(200, DataFormat.XYHalfLMHalf);
            // The Distributor is not stored; once built, it is expected to pull profiles and
            // publish them on the aggregator until the token is cancelled.
            new Distributor(scanSystem.ScanSystem, eventAggregator, cancellation.Token);

            // Waits for 20 profiles or 10 seconds. After cancelling, the count is read at 100 ms
            // and again 200 ms later, and the two must match, showing delivery has stopped.
            SpinWait.SpinUntil(() => recorder.Count >= 20, TimeSpan.FromSeconds(10));
            cancellation.Cancel();
            Thread.Sleep(100);
            var delivered = recorder.Count;
            Thread.Sleep(200);

            Assert.Equal(delivered, recorder.Count);
            // Profiles from both head IDs, 0 and 1, must appear, and every one must hold valid
            // points.
            Assert.Equal(new uint[] { 0, 1 }, recorder.Profiles.Select(p => p.ScanHeadID).Distinct().OrderBy(id => id));
            Assert.All(recorder.Profiles, p => Assert.True(p.ValidPointCount > 0));
            scanSystem.Disconnect();
            Assert.False(scanSystem.ScanSystem.IsConnected);
        }

        [Fact]
        public void SubpixelPlotDrawsAHeadWithAProfileAfterOneWithout()
        {
            var scanSystem = CreateScanSystem("1001", "1002");
            scanSystem.Connect(TimeSpan.FromSeconds(3));
            // Profiles are pulled until one from head ID 1 arrives, so any profiles from head 0
            // along the way are dropped.
            scanSystem.ScanSystem.StartScanningSubpixel(200, SubpixelDataFormat.Subpixel);
            Profile profile;
            do scanSystem.ScanSystem.TryTakeNextProfile(out profile, CancellationToken.None);
            while (profile.ScanHeadID != 1);
            scanSystem.Disconnect();
            // The plot is set up for both heads and switched to subpixel mode before it receives
            // the single profile from head 1.
            var subpixel = new SubPixelDataViewModel(null);
            subpixel.Configure(scanSystem.ActiveHeads);
            subpixel.Handle(SensorTester.Models.ScanMode.SubPixel);

            subpixel.Handle(profile);
            // Lets the view model's 100 ms redraw timer tick on this thread.
            var frame = new DispatcherFrame();
            new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher).Start();
            Dispatcher.PushFrame(frame);

            // Only one scatter series may have points, and its title names head 1 and the camera
            // letter, counted from 'A' by the camera's enum value. So head 0, which got no
            // profile, draws nothing.
            var drawn = subpixel.LiveDataPlotModel.Series.OfType<OxyPlot.Series.ScatterSeries>().Where(series => series.Points.Count > 0);
            Assert.Equal($"Head 1 - Camera {(char)('A' + (int)profile.Camera)}", Assert.Single(drawn).Title);
        }

        [Fact]
        public void FixtureReaderReadsLinesAndCirclesAndSkipsUnknownLines()
        {
            var file = Path.GetTempFileName();
            // The middle line matches neither feature keyword and is skipped. A non-number in a
            // feature line, as in the second file, makes the reader return null instead of a
            // partial fixture.
            File.WriteAllLines(file, new[] { "LineFeature -10 0 10 0", "Comment about the fixture", "CircleFeature 0 3 2" });
            var fixture = AlignmentFixtureReader.ReadFromFile(file);
            File.WriteAllLines(file, new[] { "LineFeature -10 0 ten 0" });
            var broken = AlignmentFixtureReader.ReadFromFile(file);
            File.Delete(file);

            Assert.Null(broken);
            Assert.IsType<LineFeature>(fixture.Features[0]);
            Assert.IsType<CircleFeature>(fixture.Features[1]);
            // 21 points lie on the line from x -10 to 10 at y 0, and 10 lie on the circle of
            // radius 2 about (0, 3) at angles 0 to 2.7 radians. Every point sits on a feature, so
            // the error is 0 to nine places.
            var onFeatures = Enumerable.Range(0, 21).Select(i => new Point2D(i - 10, 0, 1))
                .Concat(Enumerable.Range(0, 10).Select(i => new Point2D(2 * Math.Cos(i * 0.3), 3 + 2 * Math.Sin(i * 0.3), 1)))
                .ToArray();
            Assert.Equal(0, fixture.GetError(onFeatures), 9);
            // Ten points at y 20 are far from both features, and GetError gives NaN for them
            // rather than a large number.
            var farFromFeatures = Enumerable.Range(0, 10).Select(i => new Point2D(i - 5, 20, 1)).ToArray();
            Assert.True(double.IsNaN(fixture.GetError(farFromFeatures)));
        }

        [Fact]
        public void AlignPositionFindsTheHeadAgainstTheSampleFixture()
        {
            var profile = TakeProfile(out var alignment);
            // As AutoAlignmentViewModel.SetCurrentProfiles does: back to camera coordinates.
            for (var i = 0; i < profile.RawPoints.Length; i++)
            {
                profile.RawPoints[i] = alignment.MillToCamera(profile.RawPoints[i]);
            }

            // The fit starts from X 0.5, Y -0.3 and roll 1. It must end with an error below 0.01,
            // with X and Y at 0 to two places and roll at 0 to one place.
            var fixture = AlignmentFixtureReader.ReadFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fixtures", "AlignmentFixture.txt"));
            var values = new AutoAlignmentValues(0.5, -0.3, 1) { Orientation = ScanHeadOrientation.CableIsUpstream };
            // Only camera A's profile is passed in, so the fit uses a single camera.
            var error = values.AlignPosition(new Dictionary<Camera, Profile> { { Camera.CameraA, profile } }, fixture);

            Assert.True(error < 0.01, $"error {error}");
            Assert.Equal(0, values.X, 2);
            Assert.Equal(0, values.Y, 2);
            Assert.Equal(0, values.Roll, 1);
        }

        [Fact]
        public void OrientationDecidesWhetherProfileXIsMirrored()
        {
            var profile = TakeProfile(out _);
            var profiles = new Dictionary<Camera, Profile> { { Camera.CameraA, profile } };
            var first = profile.GetValidXYPoints().First();
            // The values shift X by 1 and Y by 2 with no roll. With CableIsUpstream, X is
            // mirrored: a first point at x 4 becomes -4 + 1 = -3.
            var values = new AutoAlignmentValues(1, 2, 0) { Orientation = ScanHeadOrientation.CableIsUpstream };
            Assert.Equal(-first.X + 1, values.ApplyAlignmentP(profiles)[Camera.CameraA].First().X, 9);

            // With CableIsDownstream the same point gives 4 + 1 = 5, and its Y is shifted by 2.
            values.Orientation = ScanHeadOrientation.CableIsDownstream;
            Assert.Equal(first.X + 1, values.ApplyAlignmentP(profiles)[Camera.CameraA].First().X, 9);
            Assert.Equal(first.Y + 2, values.ApplyAlignmentP(profiles)[Camera.CameraA].First().Y, 9);
        }

        /// <summary>
        /// Connects one head, scans full XY data, takes one profile and disconnects. Camera A's
        /// alignment is handed back so a test can map the points back to camera coordinates.
        /// </summary>
        private Profile TakeProfile(out AlignmentParameters alignment)
        {
            var scanSystem = CreateScanSystem("1001");
            var head = scanSystem.SelectedActiveHead;
            alignment = head.Alignment[Camera.CameraA];
            scanSystem.Connect(TimeSpan.FromSeconds(3));
            head.StartScanning(200, AllDataFormat.XYFull);
            var profile = head.TakeNextProfile();
            scanSystem.Disconnect();
            return profile;
        }

        [Fact]
        public void ScanWindowTopSetBelowTheBottomMovesTheBottomFirst()
        {
            // A new head's window starts at top 30, bottom -30, left -30 and right 30.
            var editor = new EditScanWindowViewModel(eventAggregator, null) { ScanHead = CreateScanSystem("1001").SelectedActiveHead };
            Assert.Equal(30, editor.WindowTop);
            Assert.Equal(-30, editor.WindowBottom);

            // Setting the top to -40, below the bottom, drags the bottom down to -40 with it and
            // leaves left and right unchanged.
            editor.WindowTop = -40;

            Assert.Equal(-40, editor.WindowTop);
            Assert.Equal(-40, editor.WindowBottom);
            Assert.Equal(-30, editor.WindowLeft);
            Assert.Equal(30, editor.WindowRight);
        }

        [Fact]
        public void RaisingTheMinimumLaserOnTimePushesDefaultAndMaximumUp()
        {
            var editor = new EditConfigurationViewModel(eventAggregator, null) { ScanHead = CreateScanSystem("1001").SelectedActiveHead };

            // The minimum of 1200 leaves the default and the maximum at 1200 as well, so minimum ≤
            // default ≤ maximum holds.
            editor.MinLaserOn = 1200;

            Assert.Equal(1200, editor.MinLaserOn);
            Assert.Equal(1200, editor.DefaultLaserOn);
            Assert.Equal(1200, editor.MaxLaserOn);
        }

        [Fact]
        public void SetAlignmentAllReachesEveryHeadThroughTheScanSystem()
        {
            var scanSystem = CreateScanSystem("1001", "1002");
            // Editing through the first head changes only that head's alignment until
            // SetAlignmentAll copies shift X 2.5 and roll -1 to every camera of every head.
            var editor = new EditAlignmentViewModel(eventAggregator, null) { ScanHead = scanSystem.ActiveHeads[0] };
            editor.ShiftX = 2.5;
            editor.Roll = -1;
            Assert.Equal(0, scanSystem.ActiveHeads[1].Alignment[Camera.CameraA].ShiftX);

            editor.SetAlignmentAll();

            Assert.All(scanSystem.ActiveHeads.SelectMany(h => h.Alignment.Values), a =>
            {
                Assert.Equal(2.5, a.ShiftX);
                Assert.Equal(-1, a.Roll);
            });
        }

        [Fact]
        public void AlignmentValuesSavedForASerialNumberLoadBackClean()
        {
            // The editor gets its aggregator through IoC, so IoC is pointed at this test's
            // aggregator and returns null for any other type.
            IoC.GetInstance = (type, key) => type == typeof(IEventAggregator) ? eventAggregator : null;
            var values = new AutoAlignmentValues(1.5, -2.25, 3);
            // Serial 4000000001 is larger than an int can hold but fits in a uint. The saved file
            // is the one under CommonApplicationData that the test deletes after Load.
            var editor = new AutoAlignmentValuesViewModel(values) { SerialNumber = 4000000001 };
            editor.Save();
            // Changing values after a save marks the editor dirty, which adds a trailing asterisk
            // to the label. Load restores the saved numbers and clears both.
            values.X = 9;
            values.Roll = 0;
            Assert.True(editor.IsDirty);
            Assert.Equal("4000000001*", editor.FileNameLabel);

            editor.Load();
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JoeScan", "Pinchot", "Alignments", "4000000001.txt"));

            Assert.Equal(1.5, values.X);
            Assert.Equal(-2.25, values.Y);
            Assert.Equal(3, values.Roll);
            Assert.False(editor.IsDirty);
            Assert.Equal("4000000001", editor.FileNameLabel);
        }
    }
}
