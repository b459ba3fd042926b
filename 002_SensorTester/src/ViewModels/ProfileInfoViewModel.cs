/*
 * Builds a WPF tree showing a scan head's ID and serial number, its encoder values and, for each
 * camera, the laser-on time and valid point count. The constructor creates one string slot per
 * encoder and per camera, and binds each leaf item's header to its slot by index. Update then
 * overwrites the slots from a profile. The head item, the Encoders item and the camera items are
 * all top-level entries of InfoTree rather than nested under the head.
 */
using System;

using JoeScan.Pinchot;
using Caliburn.Micro;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections;

namespace SensorTester.ViewModels
{
    public class ProfileInfoViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Indexed by camera number, as is Points, while Encoders is indexed by encoder number.
        /// Their sizes are fixed by the constructor from the head's status.
        /// </summary>
        private readonly BindableCollection<string> LaserOnTimes;
        private readonly BindableCollection<string> Points;
        private readonly BindableCollection<string> Encoders;

        public IObservableCollection<TreeViewItem> InfoTree { get; } = new BindableCollection<TreeViewItem>();
        /// <summary>
        /// Creates TreeViewItem controls, so it has to run on a WPF UI thread.
        /// </summary>
        public ProfileInfoViewModel(ScanHead scanHead)
        {
            if (scanHead == null)
            {
                throw new ArgumentNullException(nameof(scanHead));
            }

            int numCameras = scanHead.Status.NumValidCameras;
            int numEncoders = scanHead.Status.NumValidEncoders;

            LaserOnTimes = new BindableCollection<string>();
            Points = new BindableCollection<string>();
            Encoders = new BindableCollection<string>();

            TreeViewItem rootItem = new TreeViewItem{
                IsExpanded = true,
                Header = $"Head {scanHead.ID} ({scanHead.SerialNumber})",
                MinWidth = 120
            };

            TreeViewItem encoderItem = new TreeViewItem {Header = "Encoders", IsExpanded = true};
            foreach (int encoderIdx in System.Linq.Enumerable.Range(0, numEncoders))
            {
                Encoders.Add($"Encoder {encoderIdx}: n/a");
                TreeViewItem item = HeaderItemWithIndexedBinding(Encoders, encoderIdx);
                encoderItem.Items.Add(item);
            }

            InfoTree.AddRange(new[]
            {
                rootItem,
                encoderItem
            });

            foreach(int cameraIdx in System.Linq.Enumerable.Range(0, numCameras))
            {
                TreeViewItem cameraItem = new TreeViewItem { Header = $"Camera {(char)('A' + cameraIdx)}", IsExpanded = true };
                LaserOnTimes.Add("Laser on Time: n/a");
                TreeViewItem laserItem = HeaderItemWithIndexedBinding(LaserOnTimes, cameraIdx);
                Points.Add("Number of Points: n/a");
                TreeViewItem pointItem = HeaderItemWithIndexedBinding(Points, cameraIdx);

                cameraItem.Items.Add(laserItem);
                cameraItem.Items.Add(pointItem);

                InfoTree.Add(cameraItem);
            }
        }

        /// <summary>
        /// A binding path of "[2]" reads enumerable[2], so the header follows whatever string is
        /// later stored at that index.
        /// </summary>
        private static TreeViewItem HeaderItemWithIndexedBinding (IEnumerable enumerable, int index)
        {
            TreeViewItem item = new TreeViewItem();
            item.SetBinding(HeaderedContentControl.HeaderProperty,
                            new Binding
                            {
                                Source = enumerable,
                                Path = new System.Windows.PropertyPath($"[{index}]")
                            });
            return item;
        }

        /// <summary>
        /// Each encoder and camera index in the profile must be below the counts the constructor
        /// used, or the collection indexer throws ArgumentOutOfRangeException. Encoders missing
        /// from the profile keep their previous text.
        /// </summary>
        public void Update(Profile p)
        {
            if (p == null)
            {
                throw new ArgumentNullException(nameof(p));
            }

            foreach (System.Collections.Generic.KeyValuePair<Encoder, long> kvp in p.EncoderValues)
            {
                int encoderIndex = (int)kvp.Key;
                long value = kvp.Value;

                Encoders[encoderIndex] = $"Encoder {encoderIndex}: {value}";
            }

            int camera = (int)p.Camera;

            LaserOnTimes[camera] = $"Laser On Time: {p.LaserOnTime} μs";

            Points[camera] = $"Num Points: {p.ValidPointCount}";

            Refresh(); // hack since binding not setting
        }
    }
}
