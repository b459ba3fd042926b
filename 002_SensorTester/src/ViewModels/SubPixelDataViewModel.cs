/*
 * Live plot of raw sub-pixel camera positions for every configured scan head and camera.
 * Handle(Profile) only records the latest profile per head and camera while the mode is SubPixel,
 * and a DispatcherTimer redraws from those every 100 ms, so the drawing rate does not follow the
 * profile rate. Configure must run first: it builds one scatter series and one profile slot per
 * head and camera, and a profile from an unconfigured head makes Handle throw on the missing key.
 * Distributor publishes profiles on the UI thread, where the timer also ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Caliburn.Micro;
using JoeScan.Pinchot;
using JSHelpers;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using SensorTester.Models;
using Axis = OxyPlot.Axes.Axis;
using Point2D = JoeScan.Pinchot.Point2D;

namespace SensorTester.ViewModels
{
    public class SubPixelDataViewModel : Screen, IHandle<Profile>, IHandle<ScanMode>
    {
        public PlotModel LiveDataPlotModel { get; set; }
        /// <summary>
        /// Series keyed by head ID and then camera. Configure replaces the whole map, and
        /// RefreshPlot looks up the head and camera of every stored profile here.
        /// </summary>
        private Dictionary<uint, Dictionary<Camera, ScatterSeries>> activeSeries;
        private long encoderValue;
        public ScanMode CurrentMode { get; set; }

        public long EncoderValue
        {
            get => encoderValue;
            set
            {
                encoderValue = value;
                NotifyOfPropertyChange(() => EncoderValue);
            }
        }

        /// <summary>
        /// Only the most recent profile per head and camera is kept; newer ones overwrite older
        /// ones before they are drawn.
        /// </summary>
        private readonly Dictionary<uint, Dictionary<Camera, Profile>> latestProfiles =
            new Dictionary<uint, Dictionary<Camera, Profile>>();

        private readonly DispatcherTimer dispatcherTimer;

        public SubPixelDataViewModel(IEventAggregator eventAggregator)
        {
            eventAggregator?.Subscribe(this);
            SetupPlot();
            dispatcherTimer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 0, 0, 100)
            };
            dispatcherTimer.Tick += RefreshPlot;
            dispatcherTimer.Start();
        }

        private void SetupPlot()
        {
            LiveDataPlotModel = new PlotModel {PlotType = PlotType.XY};
            LiveDataPlotModel.Background = OxyColor.FromRgb(255, 255, 255);
            LiveDataPlotModel.Legends.Add(new Legend());
            // The horizontal axis shows the coordinate's Y from 0 to 1456; the vertical axis shows
            // X divided by 32, from 0 to 1088.
            LiveDataPlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = 1456,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromArgb(60, 100, 100, 100),
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(20, 100, 100, 100)
            });
            LiveDataPlotModel.Axes.Add(new LinearAxis
            {
                Minimum = 0,
                Maximum = 1088,
                Position = AxisPosition.Left,
                TickStyle = TickStyle.None,
                Title = "SubPixel Positions",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromArgb(60, 100, 100, 100),
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(20, 100, 100, 100)
            });
        }

        private void RefreshPlot(object sender, EventArgs e)
        {
            foreach (var id in latestProfiles.Keys)
            {
                var profiles = latestProfiles[id];

                if (profiles.Count <= 0)
                    continue;
                foreach (var camera in profiles.Keys)
                {
                    var profile = profiles[camera];
                    // Entries with X equal to short.MaxValue are dropped; the rest are plotted as
                    // (Y, X / 32), with brightness as the point's value.
                    var data = profile.CameraCoordinates.Where(cc => cc.X != short.MaxValue).Select(q => 
                        new ScatterPoint(q.Y, q.X / 32f, double.NaN, q.Brightness));
                    activeSeries[id][camera].Points.Clear();
                    activeSeries[id][camera].Points.AddRange(data);
                    // Every profile overwrites EncoderValue, so the last one drawn wins; a profile
                    // without Encoder0 gives 0.
                    EncoderValue = profile.EncoderValues.GetValueOrDefault(Encoder.Encoder0);
                }
            }

            LiveDataPlotModel.InvalidatePlot(true);
        }


        public void Configure(IEnumerable<ScanHead> scanHeads)
        {
            if (scanHeads == null)
                throw new ArgumentNullException(nameof(scanHeads));
            LiveDataPlotModel.Annotations?.Clear();
            LiveDataPlotModel.Series?.Clear();
            // Clearing the stored profiles keeps RefreshPlot from drawing old profiles into series
            // that no longer exist.
            latestProfiles.Clear();

            var newSeries = new Dictionary<uint, Dictionary<Camera, ScatterSeries>>();
            foreach (var head in scanHeads)
            {
                newSeries.Add(head.ID, new Dictionary<Camera, ScatterSeries>());
                latestProfiles[head.ID] = new Dictionary<Camera, Profile>();
                foreach (var camera in Enumerable.Range(0, head.Status.NumValidCameras))
                {
                    // Camera indexes 0 to NumValidCameras - 1 are cast to Camera and titled by
                    // letter, so index 1 of head 2 becomes "Head 2 - Camera B".
                    var color = OxyColorGenerator.GetColor((int)head.ID, camera);
                    newSeries[head.ID].Add((Camera)camera,
                        new ScatterSeries()
                        {
                            MarkerType = MarkerType.Circle,
                            MarkerSize = 1,
                            MarkerFill = color,
                            MarkerStroke = color,
                            Title = $"Head {head.ID} - Camera {(char)('A' + camera)}"
                        });
                }
            }

            activeSeries = newSeries;

            foreach (var series in activeSeries.SelectMany(head => head.Value))
            {
                LiveDataPlotModel.Series.Add(series.Value);
            }

            // false redraws without refreshing series data, which stays empty until the first
            // timer tick.
            LiveDataPlotModel.InvalidatePlot(false);
        }

        public void Handle(Profile profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            // Profiles that arrive in any other mode are dropped, so the plot keeps showing the
            // last sub-pixel profiles.
            if (CurrentMode != ScanMode.SubPixel)
                return;
            latestProfiles[profile.ScanHeadID][profile.Camera] = profile;
        }

        public void Handle(ScanMode mode)
        {
            // The mode is only stored; it gates Handle(Profile) but does not clear the plot.
            CurrentMode = mode;
        }
    }
}
