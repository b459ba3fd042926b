/*
 * Holds the selected scan mode and broadcasts every change through the event aggregator, so
 * subscribers such as the live point view can switch behaviour. It also exposes the shared scan
 * data settings and the list of selectable modes with their labels.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Caliburn.Micro;
using SensorTester.Models;

namespace SensorTester.ViewModels
{
    public class ScanModeViewModel : Screen
    {
        #region Read-Only Properties
        public IEventAggregator EventAggregator { get; }
        public ScanDataSettingsViewModel ScanDataSettings { get; } 
        #endregion

        public static ObservableCollection<KeyValuePair<ScanMode, string>> ModeList { get; } = new ObservableCollection<KeyValuePair<ScanMode, string>>
        {
            new KeyValuePair<ScanMode, string>(ScanMode.Image, "Image"),
            new KeyValuePair<ScanMode, string>(ScanMode.Data, "Point / Brightness"), 
            new KeyValuePair<ScanMode, string>(ScanMode.SubPixel, "Subpixel Locations"),
            new KeyValuePair<ScanMode, string>(ScanMode.LaserReturnIntensity, "Laser Return Intensity"),
            new KeyValuePair<ScanMode, string>(ScanMode.AutoAlignment, "Alignment")
        };

        public ScanMode CurrentMode
        {
            get => currentMode;
            // Notifies and publishes on every assignment, even of the same mode. PublishOnUIThread
            // delivers the mode to IHandle<ScanMode> subscribers on the UI thread.
            set
            {
                currentMode = value;
                NotifyOfPropertyChange("CurrentMode");
                EventAggregator.PublishOnUIThread(currentMode);
            }
        }
        private ScanMode currentMode;


        public ScanModeViewModel(IEventAggregator eventAggregator, ScanDataSettingsViewModel scanDataSettingsViewModel)
        {
            // EventAggregator must be assigned before CurrentMode, because the setter publishes
            // through it. The initial Data mode is therefore published during construction.
            EventAggregator = eventAggregator;
            ScanDataSettings = scanDataSettingsViewModel;

            // default value
            CurrentMode = ScanMode.Data;
        }
    }
}
