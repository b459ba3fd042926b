using System;
using System.Globalization;
using System.Windows;
using JoeScan.Pinchot;
using OxyPlot;
using OxyPlot.Annotations;

namespace SensorTester.Models.AutoAlignment
{
    /// <summary>
    /// A straight edge of the fixture, read from a line "LineFeature x1 y1 x2 y2".
    /// </summary>
    public class LineFeature : IAlignmentFeature
    {
        /// <summary>
        /// Points up to this far from a feature are matched to it, so its bounds reach this far.
        /// </summary>
        internal const double Tolerance = 0.5;

        private readonly Point start;
        private readonly Point end;

        public LineFeature(string line)
        {
            var data = line.Split(new[] {" ", "\t"}, StringSplitOptions.RemoveEmptyEntries);
            start = new Point(double.Parse(data[1], CultureInfo.InvariantCulture), double.Parse(data[2], CultureInfo.InvariantCulture));
            end = new Point(double.Parse(data[3], CultureInfo.InvariantCulture), double.Parse(data[4], CultureInfo.InvariantCulture));
        }

        public Rect GetBounds()
        {
            var bounds = new Rect(start, end);
            bounds.Inflate(Tolerance, Tolerance);
            return bounds;
        }

        /// <summary>
        /// The distance to the nearest point of the segment.
        /// </summary>
        public double AlignmentError(Point2D point)
        {
            var p = new Point(point.X, point.Y);
            var along = end - start;
            var t = along.LengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, Vector.Multiply(p - start, along) / along.LengthSquared));
            return (p - (start + t * along)).Length;
        }

        public Annotation ToAnnotation()
        {
            return new PolylineAnnotation { Points = { new DataPoint(start.X, start.Y), new DataPoint(end.X, end.Y) }, Color = OxyColors.Black };
        }
    }
}
