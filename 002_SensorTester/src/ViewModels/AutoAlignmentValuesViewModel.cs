using Caliburn.Micro;
using MvvmDialogs;
using Newtonsoft.Json;
using SensorTester.Models.AutoAlignment;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using SensorTester;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SensorTester.ViewModels
{
    /// <summary>
    /// Edits the alignment values of one sensor and stores them on disk in a per-serial-number
    /// file. Any property change on the wrapped values marks the view model dirty.
    /// </summary>
    public class AutoAlignmentValuesViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Auto alignment values that are stored in serialized format using <see cref="Load()"/> and
        /// <see cref="Save()"/>.
        /// </summary>
        public AutoAlignmentValues AutoAlignmentValues { get; }

        /// <summary>
        /// Display name for the window's title
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
            set
            {
                displayName = value;
                // FileNameLabel is derived from DisplayName, so bound labels must be told to
                // re-read it too.
                NotifyOfPropertyChange(() => DisplayName);
                NotifyOfPropertyChange(() => FileNameLabel);
            }
        }

        /// <summary>
        /// Label in the format "displayName*". If <see
        /// cref="SensorTester.ViewModels.AutoAlignmentValuesViewModel.IsDirty"/> is false then
        /// the * character is removed.
        /// </summary>
        public string FileNameLabel
        {
            get
            {
                if (string.IsNullOrEmpty(DisplayName))
                {
                    return "unsaved";
                }

                if (IsDirty)
                {
                    // DisplayName holds a serial number such as "12345", so the label reads
                    // "12345*" while there are unsaved edits.
                    return Path.GetFileName(DisplayName) + "*";
                }

                return Path.GetFileName(DisplayName);
            }
        }

        /// <summary>
        /// Whether or not the auto alignment values have been modified since the last
        /// <see cref="Load"/> or <see cref="Save"/>.
        /// </summary>
        public bool IsDirty
        {
            get { return isDirty; }
            set
            {
                isDirty = value;
                NotifyOfPropertyChange(() => IsDirty);
                NotifyOfPropertyChange(() => FileNameLabel);
            }
        }

        /// <summary>
        /// Serial number of the sensor this auto alignments value is for
        /// </summary>
        public uint SerialNumber
        {
            get { return serialNumber; }
            set
            {
                serialNumber = value;
                // Changing the serial number reloads at once. If no file exists for it, the
                // current values stay and IsDirty is cleared.
                Load(SerialNumber);
                NotifyOfPropertyChange(() => SerialNumber);
            }
        }

        private readonly IDialogService dialogService;
        private readonly IEventAggregator eventAggregator;
        private bool isDirty;
        private uint serialNumber;
        private string displayName;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoAlignmentValuesViewModel"/> class.
        /// </summary>
        /// <param name="autoAlignmentValues">The auto alignment values.</param>
        public AutoAlignmentValuesViewModel(AutoAlignmentValues autoAlignmentValues)
        {
            dialogService = IoC.Get<IDialogService>();
            eventAggregator = IoC.Get<IEventAggregator>();

            AutoAlignmentValues = autoAlignmentValues;

            // This handler stays attached for the life of the view model, which is why Load copies
            // fields into this instance instead of replacing it.
            AutoAlignmentValues.PropertyChanged += (sender, args) => { IsDirty = true; };
        }

        /// <summary>
        /// Serializes and saves the <see cref="AutoAlignmentValues"/> to disk. This function
        /// always saves to the
        /// [CommonApplicationData]\JoeScan\Pinchot\Alignments\SerialNumber.txt file.
        /// </summary>
        public void Save()
        {
            var basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JoeScan",
                "Pinchot",
                "Alignments");
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            // The file holds a one-element JSON list, the same shape Load reads back. CreateText
            // overwrites an existing file.
            var filePath = Path.Combine(basePath, serialNumber.ToString()) + ".txt";
            var jsonSerializer = new JsonSerializer();
            using (var file = File.CreateText(filePath))
            {
                jsonSerializer.Serialize(file, new List<AutoAlignmentValues>() { AutoAlignmentValues });
                DisplayName = serialNumber.ToString();
                IsDirty = false;
            }
        }

        public void Load()
        {
            Load(SerialNumber);
        }

        /// <summary>
        /// Deserializes the <see cref="AutoAlignmentValues"/> from disk. This function
        /// always loads from the
        /// [CommonApplicationData]\JoeScan\Pinchot\Alignments\SerialNumber.txt file.
        /// </summary>
        public void Load(uint serial)
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                       "JoeScan",
                       "Pinchot",
                       "Alignments",
                       serial.ToString()) + ".txt";
            if (File.Exists(filePath))
            {
                // The file must hold at least one element. An empty list makes the [0] index below
                // throw.
                List<AutoAlignmentValues> autoAlignmentValues = JsonConvert.DeserializeObject<List<AutoAlignmentValues>>(File.ReadAllText(filePath));
                AutoAlignmentValues.X = autoAlignmentValues[0].X;
                AutoAlignmentValues.Y = autoAlignmentValues[0].Y;
                AutoAlignmentValues.Roll = autoAlignmentValues[0].Roll;
                AutoAlignmentValues.Orientation = autoAlignmentValues[0].Orientation;
                // The values message is published before the bool message, so subscribers see the
                // new values first.
                eventAggregator.PublishOnUIThread(AutoAlignmentValues);
                eventAggregator.PublishOnUIThread(true);
                DisplayName = serial.ToString();
            }
            // This is reset last because copying the fields above can raise PropertyChanged, and
            // the constructor handler turns that into IsDirty = true. It also runs when no file
            // exists.
            IsDirty = false;
        }
    }
}
