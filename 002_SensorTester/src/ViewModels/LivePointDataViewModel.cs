/*
 * Draws live scan points for each scan head and camera on an OxyPlot chart, with an optional
 * least-squares line for each camera. Configure builds one scatter series and one line annotation
 * per camera plus one segment series per head, and it must run before profiles arrive.
 * Handle(Profile) caches only the newest profile for each head and camera, and only while the
 * published ScanMode is Data. A 100 ms DispatcherTimer then calls RefreshPlot, which draws the
 * cached profiles, passes each one to Info and empties the cache. The plot is therefore redrawn at
 * most ten times a second, however fast profiles come in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Caliburn.Micro;

using JoeScan.Pinchot;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;

using JSHelpers;
using System.Windows.Threading;
using SensorTester.Models;

namespace SensorTester.ViewModels
{
    public class LivePointDataViewModel : Screen, IHandle<Profile>, IHandle<ScanMode>
    {
        // cache the latest profiles for delayed (and possibly filtered) drawing
        private readonly Dictionary<uint, Dictionary<Camera, Profile>> latestProfiles = new Dictionary<uint, Dictionary<Camera, Profile>>();
        // store references to add points once per update
        // HeadID, Camera, Series
        private Dictionary<uint, Dictionary<Camera, ScatterSeries>> activeSeries;
        // HeadID, Camera, Annotation
        private Dictionary<uint, Dictionary<Camera, LineAnnotation>> lsfAnnotations;
        /// <summary>
        /// One per head. In LSF mode it gets the intercept of each camera's fit line at x = 0, so
        /// with two cameras it draws one vertical segment whose length is the separation of the two
        /// lines.
        /// </summary>
        private Dictionary<uint, LineSegmentSeries> segmentSeries;
        // polling timer
        private readonly DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Subscribing registers both IHandle interfaces. A null aggregator is tolerated, but then
        /// no profiles or mode changes are received. The timer starts at once, before Configure,
        /// and RefreshPlot does nothing until then because the cache is still empty.
        /// </summary>
        public LivePointDataViewModel(IEventAggregator eventAggregator, HeadInfoViewModel info)
        {
            eventAggregator?.Subscribe(this);

            Info = info;

            SetupPlot();
            
            // Set up and start the dispatch timer
            dispatcherTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 0, 0, 100)};
            dispatcherTimer.Tick += RefreshPlot;
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Fits y = m·x + b by ordinary least squares and returns the square root of the summed
        /// squared residuals, not divided by the point count. Example: (0,1),(1,3),(2,5) give sums
        /// x=3, y=9, xy=13, xx=5 and n=3, so div = 9 − 15 = −6, m = (27 − 39)/−6 = 2, b = (39 −
        /// 45)/−6 = 1 and error 0. With no points, one point or all points at the same X, div is 0
        /// and m, b and the error come out NaN. The sequence is walked several times, so it must
        /// yield the same points each time.
        /// </summary>
        private static double LeastSquaresFit(IEnumerable<Point2D> points, out double m, out double b)
        {
            double sumx = 0, sumy = 0, sumxy = 0, sumxx = 0;
            foreach (Point2D p in points)
            {
                sumx += p.X;
                sumy += p.Y;
                sumxy += p.X * p.Y;
                sumxx += p.X * p.X;
            }

            double div = (sumx * sumx) - (points.Count() * sumxx);
            m = (1 / div) * (sumx * sumy - points.Count() * sumxy);
            b = (1 / div) * (sumx * sumxy - sumxx * sumy);

            double error = 0;
            foreach (Point2D p in points)
            {
                double residual = p.Y - (m * p.X + b);
                error += residual * residual;
            }

            return Math.Sqrt(error);
        }


        public HeadInfoViewModel Info { get; }


        /// <summary>
        /// Take the latest profiles (storing a bunch of points) and put the latest into
        /// the ScatterSeries per camera.
        /// </summary>
        private void RefreshPlot(object sender, EventArgs e)
        {
            // Before Configure this dictionary is empty, so the loop body never touches
            // activeSeries or segmentSeries while they are still null.
            foreach (uint headId in latestProfiles.Keys)
            {
                Dictionary<Camera, Profile> profiles = latestProfiles[headId];
                // The segment points are rebuilt on every tick and cleared even when no new
                // profile arrived. A camera's scatter points, by contrast, keep their last data
                // until that camera sends again.
                segmentSeries[headId].Points.Clear();
                if (profiles.Count <= 0)
                {
                    continue; // nothing to do here, wait for more data
                }

                foreach (Camera camera in profiles.Keys)
                {
                    Profile p = profiles[camera];
                    IEnumerable<Point2D> points = p.GetValidXYPoints();
                    activeSeries[headId][camera].Points.Clear();
                    // A NaN size leaves the marker size to the series' MarkerSize, and the
                    // brightness is carried as the point's value.
                    activeSeries[headId][camera].Points.AddRange(
                        points.Select(q => new ScatterPoint(q.X, q.Y, double.NaN, q.Brightness))
                    );
                    
                    if (ShowLsf)
                    {
                        double error = LeastSquaresFit(points, out double slope, out double yInt);
                        lsfAnnotations[headId][camera].Slope = slope;
                        lsfAnnotations[headId][camera].Intercept = yInt;
                        lsfAnnotations[headId][camera].Text = $"e={error}";

                        // The intercept is the fit line's y at x = 0, which is where the
                        // separation segment is drawn.
                        segmentSeries[headId].Points.Add(new DataPoint(0, yInt));
                    }
                    else
                    {
                        // An intercept of −1000 puts the flat line far below the −30..30 range set
                        // in SetupPlot, hiding it without removing the annotation.
                        lsfAnnotations[headId][camera].Slope = 0;
                        lsfAnnotations[headId][camera].Intercept = -1000;
                    }

                    // Info receives each profile that is drawn, one per camera per tick.
                    Info.Update(p);
                }

                // Emptying the cache makes the next tick skip this head unless new profiles
                // arrive, so old data is not refitted.
                profiles.Clear();

                if (ShowLsf && segmentSeries[headId].Points.Count > 1)
                {
                    // Uses only the first two intercepts. For example, 2.5 and 1.25 give
                    // "Separation = 1.2500", and the title shows as the series' legend entry.
                    segmentSeries[headId].Title = $"Separation = {Math.Abs(segmentSeries[headId].Points[0].Y - segmentSeries[headId].Points[1].Y):F4}";
                }
                else
                {
                    segmentSeries[headId].Title = null;
                }
            }
            // Passing true makes OxyPlot re-read the changed series points before the repaint.
            LiveDataPlotModel.InvalidatePlot(true);
        }
        
        public PlotModel LiveDataPlotModel { get; set; }

        /// <summary>
        /// Called once to prepare everything
        /// </summary>
        private void SetupPlot()
        {
            // Both axes are fixed at −30 to 30, and the Cartesian plot type keeps X and Y at the
            // same scale.
            LiveDataPlotModel = new PlotModel
                                        {
                                            PlotType = PlotType.Cartesian,
                                            Background = OxyColor.FromArgb(120,230,230,230)
                                        };
            LiveDataPlotModel.Legends.Add(new Legend());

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
            
        }

        public void Handle(Profile profile)
        {
            // The mode check comes before the null check, so a null profile outside Data mode is
            // ignored rather than throwing.
            if (CurrentMode != ScanMode.Data)
            {
                // Not in data mode? Ignore this incoming profile then.
                return;
            }

            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            // The head must have been set up by Configure, or the outer lookup throws
            // KeyNotFoundException. Only the newest profile for each camera is kept.
            latestProfiles[profile.ScanHeadID][profile.Camera] = profile;
        }

        /// <summary>
        /// Rebuilds all plot content for the given heads, replacing whatever an earlier call made.
        /// A repeated head ID makes the Add calls throw ArgumentException. Every camera that later
        /// sends profiles must be below its head's NumValidCameras, because RefreshPlot looks up
        /// its series without a check.
        /// </summary>
        public void Configure (IEnumerable<ScanHead> heads)
        {
            if (heads == null)
            {
                throw new ArgumentNullException(nameof(heads));
            }
            
            Info.Configure(heads);

            LiveDataPlotModel.Annotations.Clear();
            LiveDataPlotModel.Series.Clear();
            latestProfiles.Clear();

            Dictionary<uint, Dictionary<Camera, ScatterSeries>> scatterSeriesTemp = new Dictionary<uint, Dictionary<Camera, ScatterSeries>>();
            Dictionary<uint, Dictionary<Camera, LineAnnotation>> lineAnnotationTemp = new Dictionary<uint, Dictionary<Camera, LineAnnotation>>();
            Dictionary<uint, LineSegmentSeries> segSeriesTemp = new Dictionary<uint, LineSegmentSeries>();

            foreach (ScanHead scanhead in heads)
            {
                scatterSeriesTemp.Add(scanhead.ID, new Dictionary<Camera, ScatterSeries>());
                lineAnnotationTemp.Add(scanhead.ID, new Dictionary<Camera, LineAnnotation>());

                int numValidCameras = scanhead.Status.NumValidCameras;
                foreach (int camera in Enumerable.Range(0, numValidCameras))
                {
                    OxyColor color = OxyColorGenerator.GetColor((int)scanhead.ID, camera); // distinct colors for different sensors
                    lineAnnotationTemp[scanhead.ID].Add((Camera)camera, new LineAnnotation { Slope = 0, Intercept = 0, Color = color });
                    // The title letter counts from 'A', so camera 0 is "Camera A" and camera 2 is
                    // "Camera C".
                    scatterSeriesTemp[scanhead.ID].Add((Camera)camera, new ScatterSeries
                    {
                        MarkerType = MarkerType.Cross,
                        MarkerSize = 2,
                        MarkerFill = color,
                        MarkerStroke = color,
                        Title = $"Head {scanhead.ID} - Camera {(char)('A' + camera)}"
                    });
                }

                //  set up viewport annotations
                segSeriesTemp.Add(scanhead.ID, new LineSegmentSeries());


                // Each window constraint is drawn as a plain line from (X1,Y1) to (X2,Y2): an
                // arrow with zero head length and width, in the head's color.
                foreach (WindowConstraint wc in scanhead.Window.WindowConstraints)
                {
                    LiveDataPlotModel.Annotations.Add(new ArrowAnnotation
                    {
                        StartPoint = new DataPoint(wc.X1, wc.Y1),
                        EndPoint = new DataPoint(wc.X2, wc.Y2),
                        Color = OxyColorGenerator.GetColor((int)scanhead.ID),
                        StrokeThickness = 1,
                        HeadLength = 0,
                        HeadWidth = 0
                    });
                }

                // set up cache of latest data profiles
                latestProfiles[scanhead.ID] = new Dictionary<Camera, Profile>();
            }

            activeSeries = scatterSeriesTemp;
            foreach (KeyValuePair<Camera, ScatterSeries> x in activeSeries.SelectMany(head => head.Value))
            {
                LiveDataPlotModel.Series.Add(x.Value);
            }

            lsfAnnotations = lineAnnotationTemp;
            foreach (KeyValuePair<Camera, LineAnnotation> x in lsfAnnotations.SelectMany(head => head.Value))
            {
                LiveDataPlotModel.Annotations.Add(x.Value);
            }

            segmentSeries = segSeriesTemp;
            foreach (KeyValuePair<uint, LineSegmentSeries> x in segmentSeries)
            {
                LiveDataPlotModel.Series.Add(x.Value);
            }

            // Passing false repaints without re-reading data, since the new series hold no points
            // yet.
            LiveDataPlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Read on each timer tick. Turning it off hides the fit lines and clears the separation
        /// title on the next refresh of a head with new data.
        /// </summary>
        public bool ShowLsf { get; set; }

        /// <summary>
        /// Updated by Handle(ScanMode). Profiles are cached only while it equals ScanMode.Data.
        /// </summary>
        public ScanMode CurrentMode { get; set; }
        public void Handle(ScanMode mode)
        {
            CurrentMode = mode;
        }
    }
}
