/*
 * Draws a scrolling brightness image and a brightness histogram for each of two camera slots of
 * the active scan head while laser-return-intensity mode is on. Each profile from that head
 * becomes one 1456-pixel row of a 600-row grayscale bitmap, written at a row counter that wraps to
 * the top. Non-zero brightness values are counted into a 256-bin array over 30 profiles, and the
 * totals go to a histogram control taken from the view in OnViewLoaded. The view must be loaded
 * and ActiveScanHead set before profiles arrive, because Handle dereferences both.
 */
using Caliburn.Micro;
using JoeScan.Pinchot;
using SensorTester.Models;
using SensorTester.Views;
using System;
using System.Linq;
using System.Windows.Media.Imaging;

namespace SensorTester.ViewModels
{
    public class LaserReturnIntensityViewModel : Screen, IHandle<Profile>, IHandle<ScanMode>
    {
        public WriteableBitmap Sensor0Image { get; set; }
        public WriteableBitmap Sensor1Image { get; set; }

        public ScanHead ActiveScanHead { get; set; }
        /// <summary>
        /// Next row to write in each bitmap; each counter runs from 0 to 599 and then wraps.
        /// </summary>
        private int line0 = 0;
        private int line1 = 0;

        private LirHistogram lirHistogram0;
        private LirHistogram lirHistogram1;

        private double[] Histogram0 { get; set; } = new double[256];
        private double[] Histogram1 { get; set; } = new double[256];

        /// <summary>
        /// Profiles counted into the current histogram batch for each camera, compared against
        /// AVG_SIZE.
        /// </summary>
        private int avgHist0 = 0;
        private int avgHist1 = 0;
        private const int AVG_SIZE = 30;

        public LaserReturnIntensityViewModel()
        {
            // Gray8 stores one byte per pixel, so a row is 1456 bytes, the stride later passed to
            // WritePixels.
            Sensor0Image = new WriteableBitmap(1456, 600, 90, 90, System.Windows.Media.PixelFormats.Gray8, null);
            Sensor1Image = new WriteableBitmap(1456, 600, 90, 90, System.Windows.Media.PixelFormats.Gray8, null);
            // These arrays start as a ramp from 0 to 255/256 instead of zeros, so the first batch
            // adds its counts to those values; each later batch begins with a fresh zeroed array.
            Histogram0 = Enumerable.Range(0, 256).Select(q => q / 256.0).ToArray();
            Histogram1 = Enumerable.Range(0, 256).Select(q => q / 256.0).ToArray();
        }

        public void Handle(ScanMode mode)
        {
            CurrentMode = mode;
        }

        public ScanMode CurrentMode { get; set; }

        protected override void OnViewLoaded(object view)
        {
            if (view is null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            // The cast throws InvalidCastException for any other view type; the two histogram
            // controls are kept for the profile handler.
            var laserReturnIntensityView = (LaserReturnIntensityView)view;
            lirHistogram0 = laserReturnIntensityView.LirHistogram0;
            lirHistogram1 = laserReturnIntensityView.LirHistogram1;
        }

        /// <summary>
        /// Handles the profile event.
        /// </summary>
        /// <param name="profile">The profile object containing the event data.</param>
        /// <remarks>
        /// This method is responsible for handling the profile event and updating the sensor images. It converts the profile's raw points to an array of pixel values and writes them to the corresponding sensor image at a specified offset. It also updates the histogram for the specified sensor if certain conditions are met.
        /// </remarks>
        /// <exception cref="ArgumentNullException">Thrown when the profile parameter is null.</exception>
        public void Handle(Profile profile)
        {
            // The mode test runs before the null check, so a null profile outside this mode is
            // ignored rather than rejected.
            if (CurrentMode != ScanMode.LaserReturnIntensity) return;
            if (profile is null)
            {
                throw new ArgumentNullException(nameof(profile));
            }
            if (profile.ScanHeadID != ActiveScanHead.ID) return;
            // One byte per raw point; the 1456-pixel row written below needs at least 1456 of
            // them.
            byte[] pix = profile.RawPoints.Select(p => (byte)p.Brightness).ToArray();
            if(profile.Camera == Camera.CameraA)
            {
                // The row index is taken before the increment, so after row 599 is written the
                // counter reaches 600 and is reset to 0.
                Sensor0Image.WritePixels(new System.Windows.Int32Rect(0, line0++, 1456, 1), pix, 1456, 0);
                if (line0 >= Sensor0Image.PixelHeight)
                {
                    line0 = 0;
                }
                // Batches alternate: 30 profiles are counted (counter 0 to 29), then the next
                // profile only pushes the totals and resets, so its own values are not counted.
                if (avgHist0 < AVG_SIZE)
                {
                    // Zero brightness is skipped, so bin 0 keeps only its initial value.
                    foreach (byte b in pix.Where(q => q != 0))
                    {
                        Histogram0[b] += 1;
                    }
                    avgHist0++;
                } else
                {
                    // The array is handed to the control and then replaced rather than cleared, so
                    // the control keeps the totals it was given.
                    lirHistogram0.SetCurrentHistogram(Histogram0);
                    avgHist0 = 0;
                    Histogram0 = new double[256];
                }
                NotifyOfPropertyChange(() => Sensor0Image);
                // Refresh raises a change notification for every property of the view model; only
                // the CameraA branch calls it.
                Refresh();
            } else
            {
                // Profiles from any camera other than CameraA are drawn on the second bitmap and
                // histogram.
                Sensor1Image.WritePixels(new System.Windows.Int32Rect(0, line1++, 1456, 1), pix, 1456, 0);
                if (line1 >= Sensor1Image.PixelHeight)
                {
                    line1 = 0;
                }
                if (avgHist1 < AVG_SIZE)
                {
                    foreach (byte b in pix.Where(q => q != 0))
                    {
                        Histogram1[b] += 1;
                    }
                    avgHist1++;
                }
                else
                {
                    lirHistogram1.SetCurrentHistogram(Histogram1);
                    avgHist1 = 0;
                    Histogram1 = new double[256];
                }
                NotifyOfPropertyChange(() => Sensor1Image);
            }

        }
    }
}
