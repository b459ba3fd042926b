/*
 * Parses one fixture line into a circle, measures how far a profile point lies from its outline,
 * gives bounds padded by the line tolerance so that nearby points are matched, and draws the
 * circle as an ellipse annotation.
 */
using System;
using System.Globalization;
using System.Windows;
using JoeScan.Pinchot;
using OxyPlot;
using OxyPlot.Annotations;

namespace SensorTester.Models.AutoAlignment
{
    /// <summary>
    /// A round part of the fixture, read from a line "CircleFeature x y radius".
    /// </summary>
    public class CircleFeature : IAlignmentFeature
    {
        private readonly Point center;
        private readonly double radius;

        public CircleFeature(string line)
        {
            // Fields are read by position after the keyword, always with a '.' decimal point, so
            // "CircleFeature 2 3 1.5" gives centre (2, 3) and radius 1.5; a line with fewer fields
            // throws.
            var data = line.Split(new[] {" ", "\t"}, StringSplitOptions.RemoveEmptyEntries);
            center = new Point(double.Parse(data[1], CultureInfo.InvariantCulture), double.Parse(data[2], CultureInfo.InvariantCulture));
            radius = double.Parse(data[3], CultureInfo.InvariantCulture);
        }

        public Rect GetBounds()
        {
            // With radius 1.5 the box reaches 2 from the centre, so centre (2, 3) gives a 4 by 4
            // box from (0, 1).
            var reach = radius + LineFeature.Tolerance;
            return new Rect(center.X - reach, center.Y - reach, 2 * reach, 2 * reach);
        }

        /// <summary>
        /// The distance to the circle's outline.
        /// </summary>
        public double AlignmentError(Point2D point)
        {
            // Point (5, 3) is 3 from centre (2, 3), minus radius 1.5 gives 1.5; points inside also
            // give a positive distance.
            return Math.Abs((new Point(point.X, point.Y) - center).Length - radius);
        }

        public Annotation ToAnnotation()
        {
            return new EllipseAnnotation { X = center.X, Y = center.Y, Width = 2 * radius, Height = 2 * radius, Fill = OxyColors.Transparent, Stroke = OxyColors.Black, StrokeThickness = 1 };
        }
    }
}
