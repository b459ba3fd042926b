/*
 * Holds a set of alignment features, keeps the union of their bounds as the valid area, and scores
 * how well a set of transformed points fits them. GetError adds an RMS error over line features to
 * one over circle features. Each part only counts points that lie inside the valid area and within
 * 0.5 of some feature, so stray points are ignored rather than penalised. A NaN from either part
 * makes the sum NaN, and AlignPosition treats that as a failed fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using JoeScan.Pinchot;

namespace SensorTester.Models.AutoAlignment
{
    public class AlignmentFixture
    {
        public List<IAlignmentFeature> Features { get; }
        public string Name { get; set; }

        /// <summary>
        /// Union of the bounds of every feature added so far; it stays Rect.Empty until the first
        /// Add, and both Center and IsWithinRange rely on that.
        /// </summary>
        private Rect validArea;

        /// <summary>
        /// Number of points skipped at the start and at the end of the point array in
        /// GetCircleError.
        /// </summary>
        private const int Begin = 3;
        private const int End = 3;
        public AlignmentFixture()
        {
            Features = new List<IAlignmentFeature>();
            Name = "CircleFixture";
            validArea = Rect.Empty;
        }

        public void Add(IAlignmentFeature feature)
        {
            if (feature == null)
                throw new ArgumentNullException(nameof(feature));
            Features.Add(feature);
            if (validArea == Rect.Empty)
            {
                validArea = feature.GetBounds();
            }
            else
            {
                // Rect is a struct, so Union on this field widens validArea in place.
                validArea.Union(feature.GetBounds());
            }
        }

        public Point2D Center()
        {
            if (validArea == Rect.Empty)
                return new Point2D();
            // Midpoint of the bounds: for X from 0 to 10 and Y from 2 to 6 this gives (5, 4), with
            // the third value 0.
            return new Point2D(validArea.Right - validArea.Width / 2,
                validArea.Top + validArea.Height / 2, 0);
        }

        public double GetError(Point2D[] pts)
        {
            if (pts == null)
                throw new ArgumentNullException(nameof(pts));
            return GetLineError(pts) + GetCircleError(pts);
        }

        private double GetLineError(Point2D[] pts)
        {
            double square = 0;
            var count = 0;
            var lineFeatures = Features.Where(q => q is LineFeature).ToArray();
            if (lineFeatures.Length == 0)
                return 0;
            for (var i = 0; i < pts.Length; i++)
            {
                if (!IsWithinRange(pts[i].X, pts[i].Y))
                    continue;
                // Each point counts once, against the first line feature it lies within 0.5 of;
                // points that fit no feature add nothing.
                for (var j = 0; j < lineFeatures.Length; j++)
                {
                    var res = lineFeatures[j].AlignmentError(pts[i]);
                    if (res < 0.5)
                    {
                        square += res * res;
                        count++;
                        break;
                    }
                }
            }

            // Root mean square of the matched errors; it is NaN when no point matched, while
            // having no line features at all returned 0 above.
            return count == 0 ? double.NaN : Math.Sqrt(square / count);
        }

        private double GetCircleError(Point2D[] pts)
        {
            double square = 0;
            var count = 0;
            var featureIndex = 0;
            if (pts == null)
                throw new ArgumentNullException(nameof(pts));
            // With exactly 6 points the loop from 3 to below 3 is empty and count stays 0, so at
            // least 7 points are needed for a non-NaN result.
            if (pts.Length < 6)
                return double.NaN;
            var circleFeatures = Features.Where(q => q is CircleFeature).ToArray();
            if (circleFeatures.Length == 0)
                return 0;
            for (var i = Begin; i < pts.Length - End; i++)
            {
                if (!IsWithinRange(pts[i].X, pts[i].Y))
                    continue;

                for (var j = 0; j < circleFeatures.Length; j++)
                {
                    // featureIndex carries over between points, so each point starts at the
                    // circle feature that last matched and tries every feature once, round-robin.
                    var res = circleFeatures[featureIndex].AlignmentError(pts[i]);
                    if (res < 0.5)
                    {
                        square += res * res;
                        count++;
                        break;
                    }

                    featureIndex = (featureIndex + 1) % circleFeatures.Length;
                }
            }

            return count == 0 ? double.NaN : Math.Sqrt(square / count);
        }

        private bool IsWithinRange(double x, double y)
        {
            return validArea.Contains(x, y);
        }
    }
}
