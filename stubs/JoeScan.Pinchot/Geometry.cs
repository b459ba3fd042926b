// Stand-in for the scanner API (namespace JoeScan.Pinchot): a camera's alignment (camera <->
// mill coordinates) and a head's scan window (the mill-coordinate area whose points are kept).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace JoeScan.Pinchot
{
    /// <summary>
    /// Roll (degrees), shift (inches) and orientation. Camera to mill mirrors X when the
    /// orientation is Normal (cable upstream), rotates by Roll, then shifts; the same transform
    /// SensorTester's AutoAlignmentValues.ApplyAlignment draws with.
    /// </summary>
    public class AlignmentParameters
    {
        public AlignmentParameters(double roll, double shiftX, double shiftY, ScanHeadOrientation orientation)
        {
            Roll = roll;
            ShiftX = shiftX;
            ShiftY = shiftY;
            Orientation = orientation;
        }

        public double Roll { get; }
        public double ShiftX { get; }
        public double ShiftY { get; }
        public ScanHeadOrientation Orientation { get; }

        private double Mirror => Orientation == ScanHeadOrientation.Normal ? -1.0 : 1.0;
        private double Radians => Roll * Math.PI / 180.0;

        public Point2D CameraToMill(Point2D point)
        {
            double cos = Math.Cos(Radians), sin = Math.Sin(Radians);
            double x = point.X * cos * Mirror - point.Y * sin + ShiftX;
            double y = point.X * sin * Mirror + point.Y * cos + ShiftY;
            return new Point2D(x, y, point.Brightness);
        }

        public Point2D MillToCamera(Point2D point)
        {
            double cos = Math.Cos(Radians), sin = Math.Sin(Radians);
            double dx = point.X - ShiftX, dy = point.Y - ShiftY;
            double x = (dx * cos + dy * sin) * Mirror;
            double y = -dx * sin + dy * cos;
            return new Point2D(x, y, point.Brightness);
        }
    }

    /// <summary>A directed edge from (X1, Y1) to (X2, Y2) in mill coordinates.</summary>
    public class WindowConstraint
    {
        [JsonConstructor]
        internal WindowConstraint(double x1, double y1, double x2, double y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }

        public double X1 { get; }
        public double Y1 { get; }
        public double X2 { get; }
        public double Y2 { get; }

        /// <summary>True when the point is on the right of (or on) the edge, looking along it.</summary>
        internal bool Accepts(Point2D p) => (X2 - X1) * (p.Y - Y1) - (Y2 - Y1) * (p.X - X1) <= 0;
    }

    /// <summary>
    /// A convex area bounded by constraints running clockwise (Y up). A window without constraints
    /// accepts every point.
    /// </summary>
    public class ScanWindow
    {
        internal ScanWindow(IEnumerable<WindowConstraint> constraints)
        {
            WindowConstraints = constraints.ToList().AsReadOnly();
        }

        public IReadOnlyList<WindowConstraint> WindowConstraints { get; }

        /// <summary>Constraints: 0 top, 1 bottom, 2 right, 3 left; 0 starts at (left, top), 1 at (right, bottom).</summary>
        public static ScanWindow CreateScanWindowRectangular(double top, double bottom, double left, double right)
        {
            // Written so that NaN edges fail too.
            if (!(top >= bottom))
            {
                throw new ArgumentException($"Window top {top} must not be below bottom {bottom}.");
            }

            if (!(right >= left))
            {
                throw new ArgumentException($"Window right {right} must not be left of left {left}.");
            }

            return new ScanWindow(new[]
            {
                new WindowConstraint(left, top, right, top),
                new WindowConstraint(right, bottom, left, bottom),
                new WindowConstraint(right, top, right, bottom),
                new WindowConstraint(left, bottom, left, top),
            });
        }

        internal bool Contains(Point2D p) => WindowConstraints.All(c => c.Accepts(p));
    }
}
