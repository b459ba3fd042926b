/*
 * Holds the display state for one live sensor image tab: a 1456x1088 Bgr24 bitmap, a rotation
 * angle, exposure-time text and a laser-line overlay flag. Each setter raises change notification
 * only when the value actually changes. Rotate steps the angle in quarter turns, and SaveImage
 * asks the dialog service for a path and writes the current bitmap there as a PNG. The dialog
 * service comes from the IoC container in the constructor, so it must be registered before any tab
 * is built.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Caliburn.Micro;
using MvvmDialogs;

namespace SensorTester.ViewModels
{
    /// <summary>
    ///     The live image tab.
    /// </summary>
    public class LiveImageDataTabViewModel : Screen
    {
        private WriteableBitmap _sensorImage;
        private int _imageRotation;
        private string _exposureTime;
        private bool _showLaserLine;
        private IDialogService DialogService { get; set; }

        /// <summary>
        ///     The constructor for a <see cref="LiveImageDataTabViewModel" />
        /// </summary>
        /// <param name="header">The title of this tab.</param>
        public LiveImageDataTabViewModel(string header)
        {
            Header = header;
            // Resolved once here and kept for SaveImage.
            DialogService = IoC.Get<IDialogService>();

            // Bgr24 uses 3 bytes per pixel, so each row is 1456 * 3 = 4368 bytes; the DPI is 90 on
            // both axes.
            SensorImage = new WriteableBitmap(1456, 1088, 90, 90, System.Windows.Media.PixelFormats.Bgr24, null);
            ExposureTime = "Exposure Time: n/a";
            ShowLaserLine = true;
            ImageRotation = 0;
        }

        /// <summary>
        ///     The title of the tab.
        /// </summary>
        public string Header { get; set; }

        /// <summary>
        ///     <see cref="WriteableBitmap" /> of the sensor
        /// </summary>
        public WriteableBitmap SensorImage
        {
            get => _sensorImage;
            set
            {
                // Compares references, so assigning the same bitmap instance again raises no
                // notification.
                if (!ReferenceEquals(value, _sensorImage))
                {
                    _sensorImage = value;

                    NotifyOfPropertyChange(() => SensorImage);
                }
            }
        }

        /// <summary>
        ///     Display Image rotation.
        /// </summary>
        public int ImageRotation
        {
            get => _imageRotation;
            set
            {
                if (value == _imageRotation)
                    return;

                _imageRotation = value;
                NotifyOfPropertyChange(() => ImageRotation);
            }
        }

        /// <summary>
        ///     Display Exposure Time.
        /// </summary>
        public string ExposureTime
        {
            get => _exposureTime;
            set
            {
                if (value == _exposureTime)
                    return;

                _exposureTime = value;
                NotifyOfPropertyChange(() => ExposureTime);
            }
        }

        /// <summary>
        ///     Should image overlay be shown?
        /// </summary>
        public bool ShowLaserLine
        {
            get => _showLaserLine;
            set
            {
                if (value == _showLaserLine)
                    return;

                _showLaserLine = value;
                NotifyOfPropertyChange(() => ShowLaserLine);
            }
        }

        /// <summary>
        ///     Rotates display Image by 90 degrees.
        /// </summary>
        public void Rotate()
        {
            // Starting from 0, the angle runs 90, 180, 270, then briefly 360 before resetting to
            // 0, which raises two notifications. A value set directly that is not a multiple of
            // 90, such as 45, never hits 360 and so never wraps.
            ImageRotation += 90;
            if (ImageRotation == 360)
            {
                ImageRotation = 0;
            }
        }

        /// <summary>
        ///     Saves image to PNG.
        /// </summary>
        public void SaveImage()
        {
            var settings = new MvvmDialogs.FrameworkDialogs.SaveFile.SaveFileDialogSettings
            {
                Title = "Save Image File As...",
                InitialDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                FileName = Header ?? "",
                Filter = "PNG File (*.png)|*.png|All Files (*.*)|*.*",
                CheckFileExists = false
            };

            var result = DialogService.ShowSaveFileDialog(this, settings);

            // The result is a nullable bool, and only an explicit true continues.
            if (result == true)
            {
                // The chosen path is read back from the same settings object passed to the dialog.
                var fileName = settings.FileName;
                if (!String.IsNullOrEmpty(fileName))
                {
                    // FileMode.Create replaces any existing file at that path.
                    using (var stream = new FileStream(fileName, FileMode.Create))
                    {
                        var encoder = new PngBitmapEncoder();
                        // A clone of the current bitmap becomes the single PNG frame.
                        encoder.Frames.Add(BitmapFrame.Create(SensorImage.Clone()));
                        encoder.Save(stream);
                    }
                }
            }
        }
    }
}
