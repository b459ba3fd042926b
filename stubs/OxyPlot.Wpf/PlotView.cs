// Stand-in for OxyPlot.Wpf (not served): a PlotView control that draws its PlotModel through
// OxyPlot.SkiaSharp and passes mouse down, move and up to the model.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;
using SkiaSharp;

#pragma warning disable CS0618 // the model's mouse handlers are what the alignment screen listens to

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Draws the bound PlotModel off-screen with SkiaSharp into a bitmap, which OnRender then
    /// paints. A new model, a size change or the model's InvalidatePlot each start a redraw, and
    /// InvalidatePlot's redraw runs on the UI thread. Mouse down, move and up go straight to the
    /// model's handlers, with the mouse captured from down to up.
    /// </summary>
    public class PlotView : FrameworkElement, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        private BitmapSource picture;

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => null;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            ((IPlotModel)e.OldValue)?.AttachPlotView(null);
            ((IPlotModel)e.NewValue)?.AttachPlotView(view);
            view.Render(true);
        }

        /// <summary>
        /// Called by the model, from any thread; the drawing happens on the UI thread.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            Dispatcher.BeginInvoke(new Action(() => Render(updateData)));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Render(true);
        }

        private void Render(bool updateData)
        {
            var model = Model;
            var width = (int)ActualWidth;
            var height = (int)ActualHeight;
            if (model == null || width < 1 || height < 1)
            {
                return;
            }

            using (var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul)))
            using (var context = new SkiaRenderContext { SkCanvas = surface.Canvas, RenderTarget = RenderTarget.Screen })
            {
                surface.Canvas.Clear(SKColors.White);
                lock (model.SyncRoot)
                {
                    ((IPlotModel)model).Update(updateData);
                    ((IPlotModel)model).Render(context, new OxyRect(0, 0, width, height));
                }

                surface.Canvas.Flush();
                using (var pixels = surface.PeekPixels())
                {
                    picture = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null,
                        pixels.GetPixels(), pixels.RowBytes * height, pixels.RowBytes);
                }
            }

            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The transparent fill makes the whole area take the mouse.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (picture != null)
            {
                drawingContext.DrawImage(picture, new Rect(0, 0, picture.PixelWidth, picture.PixelHeight));
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            CaptureMouse();
            Model?.HandleMouseDown(this, new OxyMouseDownEventArgs
            {
                ChangedButton = e.ChangedButton == MouseButton.Left ? OxyMouseButton.Left
                    : e.ChangedButton == MouseButton.Right ? OxyMouseButton.Right : OxyMouseButton.Middle,
                ClickCount = e.ClickCount,
                Position = ToScreenPoint(e)
            });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Model?.HandleMouseMove(this, new OxyMouseEventArgs { Position = ToScreenPoint(e) });
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            ReleaseMouseCapture();
            Model?.HandleMouseUp(this, new OxyMouseEventArgs { Position = ToScreenPoint(e) });
        }

        private ScreenPoint ToScreenPoint(MouseEventArgs e)
        {
            var position = e.GetPosition(this);
            return new ScreenPoint(position.X, position.Y);
        }

        /// <summary>
        /// These do nothing here, unlike OxyPlot.Wpf's PlotView, which shows the tracker and zoom
        /// rectangle, sets the cursor and copies text to the clipboard.
        /// </summary>
        public void HideTracker()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void SetClipboardText(string text)
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }
    }
}
