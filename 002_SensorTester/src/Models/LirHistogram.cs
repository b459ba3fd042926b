/*
 * WPF element that draws the CurrentHistogram array as white vertical bars inside a border, one
 * bar per bin from the second bin on. Bars are scaled so the tallest drawn bin reaches the full
 * height, and the first bin is left out of both the drawing and that maximum.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SensorTester.Models
{
    public class LirHistogram : FrameworkElement
    {
        public static readonly DependencyProperty CurrentHistogramProperty = DependencyProperty.Register(
            "CurrentHistogram", typeof(double[]), typeof(LirHistogram), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

        public double[] GetCurrentHistogram()
        {
            return (double[]) GetValue(CurrentHistogramProperty);
        }

        public void SetCurrentHistogram(double[] value)
        {
            SetValue(CurrentHistogramProperty, value);
            // SetValue alone does not re-render when the same array instance is set again after
            // its contents changed, so the redraw is forced here.
            InvalidateVisual();
        }

 
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (drawingContext == null)
                throw new ArgumentNullException(nameof(drawingContext));

            base.OnRender(drawingContext);
            if (GetCurrentHistogram() == null)
                return;

            // Pen width is one bin's share of the width plus 0.01, so neighbouring bars touch. For
            // 256 bins over 256 pixels it is 1.01, and the bars sit 1 pixel apart starting at x =
            // 0.505.
            var pen = new Pen(new SolidColorBrush(Colors.White), RenderSize.Width / GetCurrentHistogram().Length + 0.01);
            drawingContext.DrawRectangle(null, pen,
                new Rect(new Point(0, 0), new Point(RenderSize.Width - 1, RenderSize.Height - 1)));
            var x = pen.Thickness / 2;
            var rangeScalar = RenderSize.Height / GetCurrentHistogram().Skip(1).Max();
            foreach (var sample in GetCurrentHistogram().Skip(1))
            {
                drawingContext.DrawLine(pen, new Point(x, RenderSize.Height),
                    new Point(x, RenderSize.Height - (rangeScalar * sample)));
                x += RenderSize.Width / GetCurrentHistogram().Length;
            }
        }
    }
}
