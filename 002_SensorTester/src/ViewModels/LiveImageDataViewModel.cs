/*
 * Shows the live image of one scan head camera at a time, with one tab per valid camera of every
 * configured head. Configure builds the tabs and records where each head's tabs begin. Handle
 * turns a profile's head and camera into a tab index and redraws that tab only when it is selected
 * and image mode is active. The grayscale frame is widened to three bytes per pixel, and when the
 * tab asks for it, detected laser points are overwritten in that copy before it is written to the
 * tab's bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using JoeScan.Pinchot;
using SensorTester.Models;

namespace SensorTester.ViewModels
{
    public class LiveImageDataViewModel : Screen, IHandle<Profile>, IHandle<ScanMode>
    {
        public uint SelectedTab { get; set; }

        public ScanHead ActiveScanHead { get; set; }
        public ScanMode CurrentMode { get; set; }
        /// <summary>
        /// Maps a scan head ID to the index of its first tab in ImageTabData; the head's cameras
        /// follow at consecutive indices.
        /// </summary>
        private readonly Dictionary<uint, int> ScanHeadIdToImageTabDataOffset = new Dictionary<uint, int>();
        public BindableCollection<LiveImageDataTabViewModel> ImageTabData { get; } = new BindableCollection<LiveImageDataTabViewModel>();

        public LiveImageDataViewModel(IEventAggregator eventAggregator)
        {
            // Subscribing here makes the aggregator deliver Profile and ScanMode messages to the
            // two Handle methods.
            eventAggregator?.Subscribe(this);
            // Placeholder shown until Configure builds real tabs; with an empty head list
            // Configure matches the empty map and returns early, so this tab stays.
            ImageTabData.Add(new LiveImageDataTabViewModel("Waiting to start scanning..."));
        }

        public void Configure(IEnumerable<ScanHead> heads)
        {
            if (heads is null)
            {
                throw new ArgumentNullException(nameof(heads));
            }

            // No need to reconfigure if the scan head IDs did not change
            if (heads.Select(h => h.ID).SequenceEqual(ScanHeadIdToImageTabDataOffset.Keys))
            {
                return;
            }

            ImageTabData.Clear();
            ScanHeadIdToImageTabDataOffset.Clear();
            foreach (ScanHead head in heads)
            {
                // Example: head 3 with two valid cameras and head 5 with one give tabs 0 and 1 for
                // head 3 (offset 0) and tab 2 for head 5 (offset 2).
                ScanHeadIdToImageTabDataOffset.Add(head.ID, ImageTabData.Count);
                foreach (int camera in Enumerable.Range(0, head.Status.NumValidCameras))
                {
                    // Camera numbers 0 and 1 become letters A and B.
                    string tabHeader = $"Head {head.ID} - Camera {(char)('A' + camera)}";
                    ImageTabData.Add(new LiveImageDataTabViewModel(tabHeader));
                }
            }

            SelectedTab = 0;
            NotifyOfPropertyChange(() => SelectedTab);
        }

        public void Handle(Profile profile)
        {
            if (profile is null)
            {
                throw new ArgumentNullException(nameof(profile));
            }
            if (CurrentMode != ScanMode.Image) return;
            if (profile.Image is null)
            {
                return;
            }

            // Relies on the Camera enum's integer value matching the camera's position under its
            // head; an ID missing from the map throws KeyNotFoundException.
            int tabIndex = ScanHeadIdToImageTabDataOffset[profile.ScanHeadID] + (int)profile.Camera;
            if (tabIndex != SelectedTab)
            {
                return;
            }

            LiveImageDataTabViewModel tab = ImageTabData[tabIndex];


            // Expand the grayscale image to three bytes per pixel
            byte[] pixels = new byte[4752384];
            byte[] profileImage = profile.Image.ToArray();
            int iOut = 0;
            // 1456 × 1088 pixels × 3 bytes = 4,752,384, the size of pixels. profileImage must
            // hold at least 1456 × 1088 bytes.
            for (int i = 0; i < 1456 * 1088; i++)
            {
                pixels[iOut] = profileImage[i];
                pixels[iOut + 1] = profileImage[i];
                pixels[iOut + 2] = profileImage[i];
                iOut += 3;
            }

            if (tab.ShowLaserLine && profile.CameraCoordinates != null)
            {
                foreach (var coord in profile.CameraCoordinates)
                {
                    var x = (int)Math.Round(coord.X / 32.0);
                    var y = (int)Math.Round(coord.Y);
                    // Points whose rounded, scaled X is zero or negative, or whose brightness is
                    // not positive, are not drawn.
                    if ((x <= 0) || (coord.Brightness <= 0))
                    {
                        continue;
                    }
                    // Each row holds 1456 × 3 = 4368 bytes, so x selects the row and y the column.
                    // Example: X 3200 and Y 100 give x 100 and y 100, so offset 100 × 4368 + 300 =
                    // 437100.
                    var offset = (x * 4368) + (y * 3);
                    pixels[offset + 0] = 0x00;
                    pixels[offset + 1] = 0x00;
                    pixels[offset + 2] = 0xff;
                }
            }
            // Stride 1456 × 3 matches the three bytes written per pixel in the loop above.
            tab.SensorImage.WritePixels(new System.Windows.Int32Rect(0, 0, 1456, 1088), pixels, 1456 * 3, 0);

            // ExposureTime is in microseconds: 500 is shown as "0.500".
            var exp = profile.ExposureTime / 1000;
            tab.ExposureTime = $"Exposure Time {exp:F3} ms";
        }

        public void Handle(ScanMode mode)
        {
            CurrentMode = mode;
        }
    }

}
