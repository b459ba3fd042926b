/*
 * Stores a scan head's alignment as a shift X and Y (serialized as ShiftX and ShiftY), a roll in
 * degrees and an orientation, and uses it to map profile points into mill coordinates. Both Apply
 * methods flip X for the Normal orientation, rotate by Roll and then add the shift. AlignPosition
 * fits the shift and roll to an AlignmentFixture with a coordinate search that changes Y, X and
 * roll one at a time. After every trial move it re-transforms all profiles and scores them against
 * the fixture. It writes straight to the properties, so each trial raises change notifications,
 * and it leaves the values it ends on in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using JoeScan.Pinchot;
using Newtonsoft.Json;
using OxyPlot.Series;

namespace SensorTester.Models.AutoAlignment
{
    public class AutoAlignmentValues : PropertyChangedBase
    {
        private double x;

        [JsonProperty("ShiftX")]
        public double X
        {
            get => x;
            set
            {
                x = value;
                NotifyOfPropertyChange(() => X);
            }
        }

        private double y;

        [JsonProperty("ShiftY")]
        public double Y
        {
            get => y;
            set
            {
                y = value;
                NotifyOfPropertyChange(() => Y);
            }
        }

        private double roll;

        [JsonProperty("Roll")]
        public double Roll
        {
            get => roll;
            set
            {
                roll = value;
                NotifyOfPropertyChange(() => Roll);
            }
        }

        private ScanHeadOrientation orientation;

        [JsonProperty("Orientation")]
        public ScanHeadOrientation Orientation
        {
            get => orientation;
            set
            {
                orientation = value;
                NotifyOfPropertyChange(() => Orientation);
            }
        }

        private double error;

        /// <summary>
        /// Excluded from JSON, unlike the four values above.
        /// </summary>
        [JsonIgnore]
        public double Error
        {
            get => error;
            set
            {
                error = value;
                NotifyOfPropertyChange(() => Error);
            }
        }

        /// <summary>
        /// Pivot for roll changes in AlignPosition, which sets it to the fixture's center before
        /// searching.
        /// </summary>
        public Point2D RotationCenter { get; set; }

        /// <summary>
        /// Degrees per radian: Roll is kept in degrees, while Math.Sin and Math.Cos take radians.
        /// </summary>
        private const double RHO = 180 / Math.PI;

        public AutoAlignmentValues(double x, double y, double roll)
        {
            X = x;
            Y = y;
            Roll = roll;
        }

        //  For json deserialization
        public AutoAlignmentValues()
        {
        }


        /// <summary>
        /// Rotates the shift point (X, Y) by thetaDelta radians about (centerX, centerY) and adds
        /// the same angle, in degrees, to Roll. For thetaDelta = π/2, center (0, 0) and shift (1,
        /// 0), the result is shift (0, 1) with Roll raised by 90.
        /// </summary>
        public void ChangeRollAboutPoint(double thetaDelta, double centerX, double centerY)
        {
            Roll += thetaDelta * RHO;
            // The old values are copied first because X is overwritten before Y is computed from
            // it.
            double localX = X;
            double localY = Y;
            double sin = Math.Sin(thetaDelta);
            double cos = Math.Cos(thetaDelta);
            X = localX * cos
                - localY * sin
                + centerX * (1 - cos)
                + centerY * sin;

            Y = localX * sin
                + localY * cos
                + centerY * (1 - cos)
                - centerX * sin;
        }


        public IEnumerable<ScatterPoint> ApplyAlignment(Profile p)
        {
            double cos = Math.Cos(Roll / RHO);
            double sin = Math.Sin(Roll / RHO);
            // Normal orientation negates X before rotating: with Roll 0 and shift (2, 3), point
            // (10, 5) maps to (-8, 8), while any other orientation gives (12, 8).
            var mirror = Orientation == ScanHeadOrientation.Normal ? -1 : 1;

            var points = new List<ScatterPoint>();
            // A null profile yields an empty list.
            var pts = p?.GetValidXYPoints() ?? Enumerable.Empty<Point2D>();
            foreach (var pt in pts)
            {
                var millX = (pt.X * cos * mirror) - (pt.Y * sin) + X;
                var millY = (pt.X * sin * mirror) + (pt.Y * cos) + Y;

                points.Add(new ScatterPoint(millX, millY, 3, pt.Brightness));
            }


            return points;
        }

        public Dictionary<Camera, IEnumerable<Point2D>> ApplyAlignmentP(Dictionary<Camera, Profile> profiles)
        {
            if (profiles == null)
                throw new ArgumentNullException(nameof(profiles));

            var res = new Dictionary<Camera, IEnumerable<Point2D>>();
            foreach (var pair in profiles)
            {

                // Same transform as ApplyAlignment, applied to each camera's profile and keyed by
                // camera, with brightness kept as the point's third value.
                double cos = Math.Cos(Roll / RHO);
                double sin = Math.Sin(Roll / RHO);
                var mirror = Orientation == ScanHeadOrientation.Normal ? -1 : 1;

                var points = new List<Point2D>();
                var pts = pair.Value.GetValidXYPoints();
                foreach (var pt in pts)
                {
                    var millX = (pt.X * cos * mirror) - (pt.Y * sin) + X;
                    var millY = (pt.X * sin * mirror) + (pt.Y * cos) + Y;

                    points.Add(new Point2D(millX, millY, pt.Brightness));
                }

                res.Add(pair.Key, points);
            }

            return res;
        }


        private const int PassCount = 100;

        /// <summary>
        /// Returns the fixture error after the search, or NaN as soon as any trial error is NaN or
        /// infinite; in that case the properties keep the last trial move.
        /// </summary>
        public double AlignPosition(Dictionary<Camera, Profile> profiles, AlignmentFixture fixture)
        {
            if (fixture == null)
                throw new ArgumentNullException(nameof(fixture));
            // Initial step sizes in AdjustVariable order: 0.2 for Y, 0.2 for X and 0.1 radians for
            // roll.
            double[] step = new double[3];
            step[0] = 0.2;
            step[1] = 0.2;
            step[2] = 0.1;
            RotationCenter = fixture.Center();
            // The points of every camera are pooled into one array before scoring.
            double min = fixture.GetError(ApplyAlignmentP(profiles).SelectMany(q => q.Value).ToArray());
            if (min == double.MaxValue)
                return 0;

            // Runs a fixed PassCount of passes, with no early stop on convergence.
            for (var i = 0; i < PassCount; i++)
            {
                for (var j = 0; j < step.Length; j++)
                {
                    if (step[j] == 0) continue;
                    double r1 = double.NaN, r2 = double.NaN;
                    var success = false;

                    // Move right until there is an increase in the error
                    var up = false;
                    // Each accepted move grows the step by 1.5. The first worse move is undone and
                    // halves the step, so the leftward search below starts from half of the last
                    // step.
                    while (!up)
                    {
                        AdjustVariable(j, step[j]);
                        r1 = fixture.GetError(ApplyAlignmentP(profiles).SelectMany(q => q.Value).ToArray());
                        if (double.IsNaN(r1) || double.IsInfinity(r1))
                            return double.NaN;
                        if (r1 <= min)
                        {
                            success = true;
                            step[j] *= 1.5;
                            min = r1;
                        }
                        else
                        {
                            // Undo movement
                            AdjustVariable(j, -step[j]);
                            step[j] *= 0.5;
                            up = true;
                        }
                    }

                    // Move Left until there is an increase in the error
                    var down = false;
                    while (!down)
                    {
                        AdjustVariable(j, -step[j]);
                        r2 = fixture.GetError(ApplyAlignmentP(profiles).SelectMany(q => q.Value).ToArray());
                        if (double.IsNaN(r2) || double.IsInfinity(r2))
                            return double.NaN;
                        if (r2 <= min)
                        {
                            success = true;
                            step[j] *= 1.5;
                            min = r2;
                        }
                        else
                        {
                            // Undo movement
                            AdjustVariable(j, +step[j]);
                            step[j] *= 0.5;
                            down = true;
                        }
                    }


                    // Is the error going up or down?
                    if (!success)
                    {
                        // Reached only when the first move each way failed. Starting from step s,
                        // r1 was measured at +s and r2 at -s/2, and step is now s/4. A small
                        // second difference marks a flat valley: with min 1 and r1, r2 both 1.02,
                        // 0.04 is below 0.05. Then step goes back to s/2 and the value moves s/4
                        // toward the lower side; otherwise step drops to s/8.
                        if (r1 + r2 - 2 * min < min / 20)
                        {
                            // Dividing by small numbers
                            step[j] *= 2;

                            if (r1 < r2)
                            {
                                AdjustVariable(j, +step[j] / 2);
                            }
                            else
                            {
                                AdjustVariable(j, -step[j] / 2);
                            }

                            // min is measured again rather than kept, because this move is taken
                            // without knowing whether it lowers the error.
                            min = fixture.GetError(ApplyAlignmentP(profiles).SelectMany(q => q.Value).ToArray());
                            if (double.IsNaN(min) || double.IsInfinity(min))
                                return double.NaN;
                        }
                        else
                        {
                            step[j] *= 0.5;
                        }
                    }
                }
            }

            return fixture.GetError(ApplyAlignmentP(profiles).SelectMany(q => q.Value).ToArray());
        }


        /// <summary>
        /// Index 0 shifts Y, 1 shifts X and 2 rolls about RotationCenter with step in radians; any
        /// other index changes nothing.
        /// </summary>
        private void AdjustVariable(int i, double step)
        {
            switch (i)
            {
                case 0:
                    Y += step;
                    break;
                case 1:
                    X += step;
                    break;
                case 2:
                    ChangeRollAboutPoint(step, RotationCenter.X, RotationCenter.Y);
                    break;
            }
        }
    }
}
