/*
 * Exposes the rectangular scan window of one scan head as four bindable edges (top, bottom, left,
 * right) for an editing screen. The getters read the window's first and second constraints. Each
 * setter rebuilds the whole rectangle with CreateScanWindowRectangular from the new edge and the
 * three current ones, then applies it with SetWindow. Edges stay ordered because the opposite edge
 * is pushed along whenever a new value would cross it. SetWindowAll publishes the view model with
 * SaveAllRequest raised, while single edge edits publish nothing.
 */
using System;
using Caliburn.Micro;
using JoeScan.Pinchot;
using MvvmDialogs;
using NLog;
using System.Windows;

namespace SensorTester.ViewModels
{
    public class EditScanWindowViewModel : Screen
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private readonly IEventAggregator eventAggregator;
        private readonly IDialogService dialogService;
        private ScanHead scanHead;

        public bool CanSetWindowAll => scanHead != null;

        public bool CanSetDefault => scanHead != null;

        public ScanHead ScanHead
        {
            get => scanHead;
            set
            {
                scanHead = value;
                if (scanHead != null)
                {
                    // The getters index WindowConstraints[0] and [1], so a head whose window has
                    // no constraints gets the default 30, -30, -30, 30 rectangle before any edge
                    // is read.
                    if (scanHead.Window.WindowConstraints.Count == 0) //if window  is empty, set default
                    {
                        scanHead.SetWindow(ScanWindow.CreateScanWindowRectangular(30, -30, -30, 30));
                    }
                }

                NotifyOfPropertyChange(() => WindowTop);
                NotifyOfPropertyChange(() => WindowBottom);
                NotifyOfPropertyChange(() => WindowLeft);
                NotifyOfPropertyChange(() => WindowRight);
                NotifyOfPropertyChange(() => CanSetWindowAll);
                NotifyOfPropertyChange(() => CanSetDefault);
            }
        }

        public double WindowTop
        {
            // Top is the Y1 of the first constraint, bottom the Y1 of the second, and left and
            // right use X1 the same way; these indices assume the constraint order
            // CreateScanWindowRectangular produces. NaN is shown when no head is assigned.
            get => ScanHead?.Window.WindowConstraints[0].Y1 ?? double.NaN;
            set
            {
                // Skips the rebuild when the binding writes back the same value; double.Equals
                // treats two NaN values as equal.
                if (value.Equals(ScanHead.Window.WindowConstraints[0].Y1))
                {
                    return;
                }

                //Top cannot be less than bottom
                if (value < WindowBottom)
                {
                    // Assigning WindowBottom runs its own setter, which applies an intermediate
                    // window first. Example: top 30, bottom -30, new top -40: bottom becomes -40,
                    // applying (30, -40), then (-40, -40) is applied below, a zero-height window.
                    WindowBottom = value;
                }

                try
                {
                    // The other three edges are read back from the head here, so they include any
                    // adjustment made just above.
                    ScanWindow window = ScanWindow.CreateScanWindowRectangular(value, WindowBottom, WindowLeft, WindowRight);
                    ScanHead.SetWindow(window);
                }
                catch (Exception e)
                {
                    // A rejected window is reported rather than thrown, and the notification below
                    // still runs so the view re-reads the edge from the head.
                    DisplayWindowException(e);
                }

                NotifyOfPropertyChange(() => WindowTop);
            }
        }

        public double WindowBottom
        {
            get => ScanHead?.Window.WindowConstraints[1].Y1 ?? double.NaN;
            set
            {
                if (value.Equals(ScanHead.Window.WindowConstraints[1].Y1))
                {
                    return;
                }

                //Bottom should not be greater than top
                if (value > WindowTop)
                {
                    // Raising top to match runs the WindowTop setter first; while the edges are
                    // ordered, that setter finds the value not below the old bottom, so it does
                    // not call back here.
                    WindowTop = value;
                }


                try
                {
                    ScanWindow window = ScanWindow.CreateScanWindowRectangular(WindowTop, value, WindowLeft, WindowRight);
                    ScanHead.SetWindow(window);
                }
                catch (Exception e)
                {
                    DisplayWindowException(e);
                }

                NotifyOfPropertyChange(() => WindowBottom);
            }
        }

        public double WindowLeft
        {
            get => ScanHead?.Window.WindowConstraints[0].X1 ?? double.NaN;
            set
            {
                if (value.Equals(ScanHead.Window.WindowConstraints[0].X1))
                {
                    return;
                }

                //Left should not be greater than right
                if (value > WindowRight)
                {
                    // Moving right out to the new left keeps left no greater than right; the
                    // WindowRight setter applies its own window before this one does.
                    WindowRight = value;
                }

                try
                {
                    ScanWindow window = ScanWindow.CreateScanWindowRectangular(WindowTop, WindowBottom, value, WindowRight);
                    ScanHead.SetWindow(window);
                }
                catch (Exception e)
                {
                    DisplayWindowException(e);
                }

                NotifyOfPropertyChange(() => WindowLeft);
            }
        }

        public double WindowRight
        {
            get => ScanHead?.Window.WindowConstraints[1].X1 ?? double.NaN;
            set
            {
                if (value.Equals(ScanHead.Window.WindowConstraints[1].X1))
                {
                    return;
                }

                //Right cannot be less than left
                if (value < WindowLeft)
                {
                    WindowLeft = value;
                }

                try
                {
                    ScanWindow window = ScanWindow.CreateScanWindowRectangular(WindowTop, WindowBottom, WindowLeft, value);
                    ScanHead.SetWindow(window);
                }
                catch (Exception e)
                {
                    DisplayWindowException(e);
                }

                NotifyOfPropertyChange(() => WindowRight);
            }
        }

        /// <summary>
        /// True only during the synchronous publish in SetWindowAll.
        /// </summary>
        public bool SaveAllRequest { get; private set; }

        public EditScanWindowViewModel(IEventAggregator eventAggregator, IDialogService dialogService)
        {
            this.eventAggregator = eventAggregator;
            this.dialogService = dialogService;
        }

        /// <summary>
        /// Reports a failed SetWindow: the text names the exception type, the head ID and the
        /// message, is shown in an informational box and logged at error level; a head must be
        /// assigned for its ID.
        /// </summary>
        public void DisplayWindowException(Exception e)
        {
            if (e is null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            string text = $"{e.GetType()} caught trying to set window on scan head {scanHead.ID}: {e.Message}";
            dialogService.ShowMessageBox(
                this,
                text,
                $"{e.GetType()}",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Log.Error(text);
        }

        public void SetWindowAll()
        {
            // Subscribers handle the message on this thread before the flag is cleared, so they
            // can tell a save-to-all request apart by reading SaveAllRequest.
            SaveAllRequest = true;
            eventAggregator.PublishOnCurrentThread(this);
            SaveAllRequest = false;
        }

        public void SetDefault()
        {
            // Uses the field directly and depends on CanSetDefault disabling the action while no
            // head is set; unlike the alignment editor, nothing is published here.
            scanHead.SetWindow(ScanWindow.CreateScanWindowRectangular(30, -30, -30, 30));

            NotifyOfPropertyChange(() => WindowTop);
            NotifyOfPropertyChange(() => WindowBottom);
            NotifyOfPropertyChange(() => WindowLeft);
            NotifyOfPropertyChange(() => WindowRight);
        }
    }
}
