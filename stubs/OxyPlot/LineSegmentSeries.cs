// Stand-in for OxyPlot's LineSegmentSeries, which the served OxyPlot.Core 2.2 does not have: a
// line series whose points are drawn in pairs, each pair one segment.
using System.Linq;

namespace OxyPlot.Series
{
    public class LineSegmentSeries : LineSeries
    {
        public override void Render(IRenderContext rc)
        {
            var points = ActualPoints.Select(Transform).ToList();
            rc.DrawLineSegments(points, GetSelectableColor(ActualColor), StrokeThickness, EdgeRenderingMode, null, LineJoin.Miter);
        }
    }
}
