using System.Windows;
using JoeScan.Pinchot;
using OxyPlot.Annotations;

namespace SensorTester.Models.AutoAlignment
{
    /// <summary>
    /// One shape of an alignment fixture, in mill inches.
    /// </summary>
    public interface IAlignmentFeature
    {
        /// <summary>
        /// The area in which points are matched against this feature.
        /// </summary>
        Rect GetBounds();

        /// <summary>
        /// The distance of the point from the feature's outline.
        /// </summary>
        double AlignmentError(Point2D point);

        Annotation ToAnnotation();
    }
}
