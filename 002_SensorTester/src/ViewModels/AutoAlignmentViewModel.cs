/*
 * Shows live profiles from one scan head on an OxyPlot chart and lets the user edit that head's
 * alignment: left-drag shifts it, right-drag rotates it, Align fits it to a fixture loaded from a
 * file, and SaveValues writes it to the head. UpdateProfile collects one profile per valid camera
 * on a background task and hands the set to SetCurrentProfiles on the UI thread.
 * SetCurrentProfiles maps the points back through the head's stored alignment, and ConvertProfile
 * then applies the edited alignmentValues to redraw the series and the fixture error. Configure,
 * reached through UpdateProfile, must build activeSeries before any non-empty profile set arrives,
 * since ConvertProfile and the mouse handlers index into it. Event-aggregator messages keep the
 * connection state, scan mode and orientation in step with the rest of the application.
 */
using Autofac;
using Caliburn.Micro;
using JoeScan.Pinchot;
using JSHelpers;
using MvvmDialogs;
using MvvmDialogs.FrameworkDialogs.OpenFile;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SensorTester.Models;
using SensorTester.Models.AutoAlignment;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SensorTester.ViewModels
{
    public class AutoAlignmentViewModel : Screen, IDisposable, IHandle<bool>, IHandle<AutoAlignmentValues>, IHandle<ScanMode>, IHandle<ConnectionState>, IHandle<EditAlignmentViewModel>
    {
        private readonly IDialogService dialogService;
        private readonly IEventAggregator eventAggregator;
        public AutoAlignmentValuesViewModel ValuesViewModel { get; private set; }
        /// <summary>
        /// The edited alignment (shift, roll, orientation and fixture error); ValuesViewModel wraps
        /// this same instance, and every redraw reads from it.
        /// </summary>
        private readonly AutoAlignmentValues alignmentValues = new AutoAlignmentValues();
        public ScanSystem ScanSystem { get; set; }
        private ConnectionState connectionState;
        private bool disposed;
        public PlotModel LiveDataPlotModel { get; private set; } = new PlotModel
        {
            PlotType = PlotType.Cartesian,
        };
        private ScanHead scanHead;
        public ScanHead ScanHead
        {
            get => scanHead;
            set
            {
                // Assigning null is ignored and keeps the previous head.
                if (value is null) return;
                scanHead = value;
                // Only the first entry of the head's alignment collection seeds the edited values;
                // the other cameras' entries are not read here.
                var ap = scanHead.Alignment.First().Value;
                alignmentValues.Roll = ap.Roll;
                alignmentValues.X = ap.ShiftX;
                alignmentValues.Y = ap.ShiftY;
                alignmentValues.Orientation = ap.Orientation;
                LiveDataPlotModel.InvalidatePlot(true);
                NotifyOfPropertyChange(() => ScanHead);
                NotifyOfPropertyChange(() => CanSaveValues);
            }
        }
        /// <summary>
        /// Button held since the last press, or None; HandleMouseMove uses it to choose between
        /// shifting and rotating.
        /// </summary>
        private OxyMouseButton mouseIsDown = OxyMouseButton.None;
        /// <summary>
        /// Plot-data position of the press, used as the centre of a right-drag rotation.
        /// </summary>
        private DataPoint firstMousePosition;
        /// <summary>
        /// Position from the previous move event, so each drag step applies only the change since
        /// then.
        /// </summary>
        private DataPoint lastMousePosition;
        private DataPoint currentMousePosition;
        private AlignmentFixture alignmentFixture;

        public AutoAlignmentViewModel(IDialogService dialogService, IEventAggregator eventAggregator)
        {
            this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // The aggregator delivers the bool, AutoAlignmentValues, ScanMode, ConnectionState and
            // EditAlignmentViewModel messages handled at the end of the class.
            eventAggregator.Subscribe(this);
            SetupPlot();
            ValuesViewModel = new AutoAlignmentValuesViewModel(alignmentValues);
            // Starting with an empty set keeps GetCurrentProfiles non-null, so the Count checks in
            // the mouse handler and ConvertProfile stop early before activeSeries exists.
            SetCurrentProfiles(new Dictionary<Camera, Profile>());
            // Sets the starting orientation; the redraw this triggers returns at once because
            // there are no profiles yet.
            CableIsUpstream = true;
        }

        public AlignmentFixture AlignmentFixture
        {
            get => alignmentFixture;
            set
            {
                alignmentFixture = value;
                // Replaces the plot annotations with one per feature of the new fixture.
                UpdateAnnotations();
                NotifyOfPropertyChange(() => AlignmentFixture);
                NotifyOfPropertyChange(() => CanAlign);
            }
        }

        private bool isBusy;

        /// <summary>
        /// Backed by the orientation in alignmentValues rather than a field, and every assignment
        /// redraws the profiles with the new orientation.
        /// </summary>
        public bool CableIsUpstream { get => alignmentValues.Orientation == ScanHeadOrientation.CableIsUpstream; 
            set {
                alignmentValues.Orientation = value ? ScanHeadOrientation.CableIsUpstream : ScanHeadOrientation.CableIsDownstream; 
                ConvertProfile();
                NotifyOfPropertyChange(() => CableIsUpstream);
            } 
        }

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
            }
        }

        private Dictionary<Camera, ScatterSeries> activeSeries;
        private Dictionary<Camera, Profile> currentProfiles;

        public Dictionary<Camera, Profile> GetCurrentProfiles()
        {
            return currentProfiles;
        }

        public void SetCurrentProfiles(Dictionary<Camera, Profile> value)
        {
            // Profiles are stored first because both conversions below read them back through
            // GetCurrentProfiles.
            currentProfiles = value;
            // Rewrites the raw points in place, so each profile set should pass through here only
            // once.
            ConvertProfilesToCameraCoordinateSystem();
            ConvertProfile();
            NotifyOfPropertyChange(() => CanAlign);
        }

        public ScanMode CurrentMode { get; set; }

        public bool CanUpdateProfile
        {
            get { return ScanHead != null && connectionState == ConnectionState.Connected; }
        }

        public bool CanAlign
        {
            // Also needs a fixture and a live connection, because Align fits the profiles to the
            // fixture's features.
            get { return GetCurrentProfiles() != null && AlignmentFixture != null && connectionState == ConnectionState.Connected; }
        }

        public bool CanSetOrientation
        {
            get { return ScanHead != null && connectionState == ConnectionState.Connected; }
        }

        public bool CanResetValues
        {
            get { return ScanHead != null && connectionState == ConnectionState.Connected; }
        }

        public bool CanSaveValues
        {
            // Saving needs only a head, not a connection, since SaveValues disconnects and
            // reconnects on its own.
            get { return ScanHead != null; }
        }

        private void UpdateAnnotations()
        {
            LiveDataPlotModel.Annotations.Clear();

            foreach (var feature in AlignmentFixture?.Features)
            {
                var annotation = feature.ToAnnotation();
                LiveDataPlotModel.Annotations.Add(annotation);
            }

            // false redraws without updating series data, which is enough for an annotation
            // change.
            LiveDataPlotModel.InvalidatePlot(false);
        }

        private void SetupPlot()
        {
            // Both axes are fixed at -30 to 30 inches, so dragging moves the profile under a still
            // grid.
            LiveDataPlotModel.Background = OxyColor.FromRgb(238, 238, 242);
            //Configure XAxis
            LiveDataPlotModel.Axes.Add(new LinearAxis
            {
                Title = "Mill X Position (inches)",
                Position = AxisPosition.Bottom,
                Minimum = -30,
                Maximum = 30,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromArgb(60, 100, 100, 100),
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(20, 100, 100, 100),
            });

            //Configure YAxis
            LiveDataPlotModel.Axes.Add(new LinearAxis
            {
                Title = "Mill Y Position (inches)",
                Minimum = -30,
                Maximum = 30,
                Position = AxisPosition.Left,
                TickStyle = TickStyle.None,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromArgb(60, 100, 100, 100),
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(20, 100, 100, 100),
            });

            // All three mouse events go to handlers that mark them handled, so the plot's own pan
            // and zoom do not also react.
            LiveDataPlotModel.MouseDown += (sender, args) =>
            {
                HandleMouseDown(args);
            };
            LiveDataPlotModel.MouseMove += (sender, args) =>
            {
                HandleMouseMove(args);
            };
            LiveDataPlotModel.MouseUp += (sender, args) =>
            {
                HandleMouseUp(args);
            };

        }

        private void HandleMouseUp(OxyMouseEventArgs args)
        {
            // Ends any shift or rotate drag, so later moves only track the pointer.
            mouseIsDown = OxyMouseButton.None;
            LiveDataPlotModel.InvalidatePlot(false);
            args.Handled = true;
        }

        private void HandleMouseMove(OxyMouseEventArgs args)
        {
            // No profiles means Configure may not have run, so activeSeries is not read.
            if (GetCurrentProfiles().Count == 0)
            {
                args.Handled = true;
                return;
            }
            // Camera A's series converts screen to data coordinates; all series share the same two
            // axes.
            var series = activeSeries[Camera.CameraA];
            // Axes are attached only after the series has been added to the plot and rendered.
            if (series.XAxis is null || series.YAxis is null)
            {
                args.Handled = true;
                return;
            }
            currentMousePosition = series.InverseTransform(args.Position);
            if (mouseIsDown == OxyMouseButton.Left)
            {
                // Left-drag shifts by the move since the last event: from (1.0, 2.0) to (1.5, 1.8)
                // calls ChangeOffset(0.5, -0.2).
                var deltaX = currentMousePosition.X - lastMousePosition.X;
                var deltaY = currentMousePosition.Y - lastMousePosition.Y;
                ChangeOffset(deltaX, deltaY);
                lastMousePosition = currentMousePosition;
            }
            else if (mouseIsDown == OxyMouseButton.Right)
            {
                // Right-drag turns by the change in angle around the press point: press (0, 0),
                // last (1, 0) at angle 0, now (0, 1) at angle π/2 gives π/2 radians about (0, 0).
                var firstDeltaX = currentMousePosition.X - firstMousePosition.X;
                var firstAngle = Math.Atan2(currentMousePosition.Y - firstMousePosition.Y, firstDeltaX);
                var secondDeltaX = lastMousePosition.X - firstMousePosition.X;
                var secondAngle = Math.Atan2(lastMousePosition.Y - firstMousePosition.Y, secondDeltaX);
                var angleDelta = firstAngle - secondAngle;
                var centerX = firstMousePosition.X;
                var centerY = firstMousePosition.Y;
                // Updated before ChangeRoll so the next move measures only its own change in
                // angle.
                lastMousePosition = currentMousePosition;
                ChangeRoll(angleDelta, centerX, centerY);

            }
            LiveDataPlotModel.InvalidatePlot(false);
            args.Handled = true;
        }
        private void HandleMouseDown(OxyMouseDownEventArgs args)
        {
            // Other buttons are left unhandled and reach the plot's default handling.
            if (args.ChangedButton == OxyMouseButton.Left || args.ChangedButton == OxyMouseButton.Right)
            {
                if (activeSeries is null)
                {
                    args.Handled = true;
                    return;
                }
                var series = activeSeries[Camera.CameraA];
                if (series.XAxis is null || series.YAxis is null)
                {
                    args.Handled = true;
                    return;
                }
                // The press point is both the rotation centre and the first reference point, so
                // the first move gives an offset or angle change measured from the press.
                firstMousePosition = series.InverseTransform(args.Position);
                lastMousePosition = firstMousePosition;
                mouseIsDown = args.ChangedButton;
                args.Handled = true;
            }
        }

        public void Configure()
        {
            //Remove profile
            activeSeries?.Apply(a => LiveDataPlotModel.Series.Remove(a.Value));

            //Add Profile
            activeSeries = new Dictionary<Camera, ScatterSeries>();
            // One scatter series per valid camera, with the index cast to the Camera enum, so
            // later lookups by camera key only work for cameras 0 to NumValidCameras-1.
            foreach (var index in Enumerable.Range(0, ScanHead.Status.NumValidCameras))
            {
                // Starting colours only; ConvertProfile later sets red for camera A, blue for the
                // others, and marker size 1.
                var color = OxyColorGenerator.GetColor(index);
                activeSeries.Add((Camera)index, new ScatterSeries
                {
                    MarkerType = MarkerType.Cross,
                    MarkerSize = 0.01,
                    MarkerFill = color,
                    MarkerStroke = color,
                });
            }

            //Add Profiles to plot
            foreach (var series in activeSeries)
            {
                LiveDataPlotModel.Series.Add(series.Value);
            }
        }

        public void OpenFixture()
        {
            var settings = new OpenFileDialogSettings
            {
                Title = "Load Alignment Fixture...",
                InitialDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*",
                FilterIndex = 1,
                CheckFileExists = false,
            };

            var result = dialogService.ShowOpenFileDialog(this, settings);


            if (result == true)
            {
                var fixture = AlignmentFixtureReader.ReadFromFile(settings.FileName);
                // A null result from the reader leaves the current fixture in place.
                if (fixture is object)
                {
                    AlignmentFixture = fixture;
                }
            }
        }

        private bool isScanning;

        private CancellationTokenSource tokenSource;

        public void UpdateProfile()
        {
            // A second call while scanning acts as a stop: it requests cancellation and starts
            // nothing.
            if (isScanning)
            {
                tokenSource?.Cancel();
                return;
            }

            tokenSource = new CancellationTokenSource();

            Configure();
            //Get new profiles
            double frequency = ContinualAlignmentUpdate ? 20 : 200;
            try
            {
                ScanHead.StartScanning(frequency, AllDataFormat.XYFull);
            } catch (ArgumentException ex)
            {
                string message = $"{ex.GetType()} caught trying to start scanning: {ex.Message}";
                dialogService.ShowMessageBox(this,
                    message,
                    $"{ex.GetType()}",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                return;
            }
            

            // Set only after StartScanning succeeds, so a failed start leaves the toggle in the
            // not-scanning state.
            isScanning = true;
            
            // Takes and discards 20 profiles before collecting a set.
            foreach (var _ in Enumerable.Range(0, 20))
            {
                ScanHead.TakeNextProfile();
            }
            Dictionary<Camera, Profile> profiles = new Dictionary<Camera, Profile>();
            // A set is complete once it has this many distinct cameras: with two valid cameras,
            // camera A's and camera B's newest profiles; a second profile from the same camera
            // first overwrites the earlier one.
            int profilesPerUpdate = ScanHead.Status.NumValidCameras;
            Task.Run(() =>
            {
                CancellationToken token = tokenSource.Token;

                while (true)
                {
                    // Polls without waiting between attempts until a full set is gathered.
                    if (ScanHead.TryTakeNextProfile(out Profile tempProfile))
                    {
                        profiles[tempProfile.Camera] = tempProfile;
                        if (profiles.Count == profilesPerUpdate)
                        {
                            // Set on the UI thread, where the mouse handlers, Align and the plot
                            // read the profiles and series.
                            Application.Current.Dispatcher.Invoke(() => SetCurrentProfiles(profiles));
                            if (!ContinualAlignmentUpdate)
                            {
                                // Single refresh: scanning stops after the first complete set.
                                ScanHead.StopScanning();
                                break;
                            }
                            try
                            {
                                // Cancellation is checked only after a full set, so in continuous
                                // mode a stop takes effect at the next complete set.
                                token.ThrowIfCancellationRequested();
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            // A new dictionary, so the set just stored stays whole.
                            profiles = new Dictionary<Camera, Profile>();
                        }
                    }
                }
                // Cleared on the background task after the loop ends, so the next UpdateProfile
                // call starts a fresh scan.
                isScanning = false;
            });
        }


        private bool continualAlignmentUpdate;

        public bool ContinualAlignmentUpdate
        {
            get => continualAlignmentUpdate;
            set
            {
                continualAlignmentUpdate = value;
                NotifyOfPropertyChange(() => ContinualAlignmentUpdate);
                // The button label depends on this flag, so it is refreshed with it.
                NotifyOfPropertyChange(() => RefreshProfileLabel);
            }
        }

        public string RefreshProfileLabel
        {
            get
            {
                if (ContinualAlignmentUpdate)
                {
                    return "Toggle Scanning";
                }
                return "Refresh Profile";
            }
        }
        
        public void Align()
        {
            // Computes new shift and roll into alignmentValues from the current profiles and
            // fixture, then redraws with them.
            alignmentValues.AlignPosition(GetCurrentProfiles(), AlignmentFixture);
            ConvertProfile();
        }

        public void SetOrientation()
        {
            CableIsUpstream = !CableIsUpstream;
        }

        public void ResetValues()
        {
            // Drops the user's edits by reloading shift, roll and orientation from the head's
            // first alignment entry.
            alignmentValues.X = ScanHead.Alignment.First().Value.ShiftX;
            alignmentValues.Y = ScanHead.Alignment.First().Value.ShiftY;
            alignmentValues.Roll = ScanHead.Alignment.First().Value.Roll;
            alignmentValues.Orientation = ScanHead.Alignment.First().Value.Orientation;
            ConvertProfile();
        }

        public void SaveValues()
        {
            try
            {
                // The alignment is written while disconnected, so the system is disconnected
                // first.
                if (ScanSystem.IsConnected)
                {
                    ScanSystem.Disconnect();
                }
                IsBusy = true;
                // Publishes this view model with IsBusy set so other subscribers can see the busy
                // state.
                eventAggregator.PublishOnBackgroundThread(this);
                while (ScanSystem.IsConnected) Thread.Sleep(100);
                ScanHead.SetAlignment(alignmentValues.Roll, alignmentValues.X, alignmentValues.Y, alignmentValues.Orientation);
                // Reconnects with a 3-second timeout; a failure here also ends in the catch below.
                ScanSystem.Connect(TimeSpan.FromSeconds(3));
                IsBusy = false;
                eventAggregator.PublishOnBackgroundThread(this);
            }
            catch (Exception)
            {
                // Any failure clears the busy state and tells subscribers before the message box
                // appears.
                IsBusy = false;
                eventAggregator.PublishOnBackgroundThread(this);
                var message = "Error saving to alignment. Please try again.";
                dialogService.ShowMessageBox(this,
                    message,
                    "Error saving to alignment.",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }

        public void ConvertProfilesToCameraCoordinateSystem()
        {
            // Iterates a copy of the dictionary; the RawPoints arrays are shared with the stored
            // profiles, so writes still reach them.
            foreach (var kvp in GetCurrentProfiles().ToDictionary(d => d.Key, i => i.Value))
            {
                for (int i = 0; i < kvp.Value.RawPoints.Length; i++)
                {
                    // Undoes the head's stored alignment for that camera, so the edited alignment
                    // can be applied to the raw camera points.
                    kvp.Value.RawPoints[i] = ScanHead.Alignment[kvp.Key].MillToCamera(kvp.Value.RawPoints[i]);
                }
            }
        }

        private void ConvertProfile()
        {
            // Returns at once when there are no profiles, which keeps activeSeries from being used
            // before Configure runs.
            if (GetCurrentProfiles().Count == 0)
            {
                return;
            }
            // Clears every series, including ones for cameras missing from the current set.
            activeSeries.Apply(s => s.Value.Points.Clear());
            
            var profiles = GetCurrentProfiles().ToDictionary(d => d.Key, i => i.Value);
            foreach (var kvp in profiles)
            {
                activeSeries[kvp.Key].MarkerFill = kvp.Value.Camera == Camera.CameraA ? OxyColors.Red : OxyColors.Blue;
                activeSeries[kvp.Key].MarkerStroke = kvp.Value.Camera == Camera.CameraA ? OxyColors.Red : OxyColors.Blue;
                activeSeries[kvp.Key].MarkerType = MarkerType.Cross;
                activeSeries[kvp.Key].MarkerSize = 1;
                // Needs a series keyed by this profile's camera, which Configure creates for each
                // valid camera.
                activeSeries[kvp.Key].Points.AddRange(alignmentValues.ApplyAlignment(kvp.Value));
            }

            if (AlignmentFixture is object)
            {
                // The error is computed over the aligned points of every camera together,
                // flattened into one array, and stored in alignmentValues.
                alignmentValues.Error = AlignmentFixture.GetError(alignmentValues.ApplyAlignmentP(profiles).SelectMany(q => q.Value).ToArray());
            }
            // true makes the plot re-read the series points just rebuilt.
            LiveDataPlotModel.InvalidatePlot(true);
        }

        public void ChangeOffset(double x, double y)
        {
            // Offsets add up across calls, so a drag made of many small moves shifts by their
            // total.
            alignmentValues.X += x;
            alignmentValues.Y += y;
            ConvertProfile();
        }

        public void ChangeRoll(double thetaDelta, double centerX, double centerY)
        {
            // Rotates the alignment about the given plot point instead of the origin, then
            // redraws.
            alignmentValues.ChangeRollAboutPoint(thetaDelta, centerX, centerY);
            ConvertProfile();
        }

        public void Handle(bool message)
        {
            // The bool's value is ignored; any such message only redraws.
            ConvertProfile();
        }

        public void Handle(AutoAlignmentValues autoAlignmentValues)
        {
            if (autoAlignmentValues is null)
            {
                throw new ArgumentNullException(nameof(autoAlignmentValues));
            }
            // Only the orientation is copied from the message, through CableIsUpstream so the
            // profiles redraw.
            CableIsUpstream = autoAlignmentValues.Orientation == ScanHeadOrientation.CableIsUpstream;
        }

        public void Handle(ScanMode mode)
        {
            CurrentMode = mode;
        }

        public void Handle(ConnectionState state)
        {
            // The connection state feeds every guard except CanSaveValues, so those four are
            // refreshed.
            connectionState = state;
            NotifyOfPropertyChange(() => CanUpdateProfile);
            NotifyOfPropertyChange(() => CanAlign);
            NotifyOfPropertyChange(() => CanSetOrientation);
            NotifyOfPropertyChange(() => CanResetValues);
        }

        public void Handle(EditAlignmentViewModel editAlignmentViewModel)
        {
            // Reloads the edited values from the head's first alignment entry, as the ScanHead
            // setter does, but does not redraw.
            var ap = scanHead.Alignment.First().Value;
            alignmentValues.Roll = ap.Roll;
            alignmentValues.X = ap.ShiftX;
            alignmentValues.Y = ap.ShiftY;
            alignmentValues.Orientation = ap.Orientation;
            NotifyOfPropertyChange(() => ScanHead);
        }

        #region IDisposable implementation ...

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the specified disposing.
        /// </summary>
        /// <param name="disposing">
        /// If set to <c>true</c> disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // tokenSource is the only resource released here.
            if (!this.disposed && disposing)
            {
                // Disposes the cancellation source left by the last UpdateProfile call, if there
                // was one.
                tokenSource?.Dispose();
            }

            // Set even when not disposing, so a later call does nothing.
            this.disposed = true;
        }
        #endregion
    }
}
