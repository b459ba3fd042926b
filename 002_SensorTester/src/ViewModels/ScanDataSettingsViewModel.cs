/*
 * Holds the user's scan data settings (exposure mode, scan rate, data format and column bounds) as
 * change-notifying properties for binding. Static lists pair each offered enum value with its
 * display label. The values are only stored here, and nothing in this class checks or applies
 * them.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;

using JoeScan.Pinchot;
using Caliburn.Micro;

namespace SensorTester.ViewModels
{
    public class ScanDataSettingsViewModel : Screen
    {
        #region Static Properties  
        /// <summary>
        /// Pairs each offered DataFormat with its label. Being static, one list serves every
        /// instance.
        /// </summary>
        public static ObservableCollection<KeyValuePair<DataFormat, string>> ResolutionList { get; } = new ObservableCollection<KeyValuePair<DataFormat, string>>
        {
            new KeyValuePair<DataFormat, string>(DataFormat.XYFullLMFull, "XY Full / LM Full"),
            new KeyValuePair<DataFormat, string>(DataFormat.XYHalfLMHalf, "XY Half / LM Half"),
            new KeyValuePair<DataFormat, string>(DataFormat.XYQuarterLMQuarter, "XY Quarter / LM Quarter"),
            new KeyValuePair<DataFormat, string>(DataFormat.XYFull, "XY Full"),
            new KeyValuePair<DataFormat, string>(DataFormat.XYHalf, "XY Half"),
            new KeyValuePair<DataFormat, string>(DataFormat.XYQuarter, "XY Quarter")  
        };

        /// <summary>
        /// Internal, like the ExposureMode property, so neither is visible outside this assembly.
        /// </summary>
        internal static ObservableCollection<KeyValuePair<ExposureMode, string>> ExposureModeList { get; } = new ObservableCollection<KeyValuePair<ExposureMode, string>>
        {
            new KeyValuePair<ExposureMode, string>(ExposureMode.Interleaved, "Interleaved"),
            new KeyValuePair<ExposureMode, string>(ExposureMode.Simultaneous, "Simultaneous")
        }; 
        #endregion

        #region Member Variables
        private ExposureMode exposureMode;
        private int scanRate;
        private DataFormat activeResolution;
        private int firstColumn;
        private int lastColumn;
        #endregion

        #region Constructors
        /// <summary>
        /// The defaults are set through the properties, so each one raises its change notification
        /// during construction.
        /// </summary>
        public ScanDataSettingsViewModel()
        {         
            ExposureMode = ExposureMode.Interleaved;
            ScanRate = 100;
            FirstColumn = 0;
            LastColumn = 1455;
            ActiveResolution = DataFormat.XYHalfLMHalf;
        } 
        #endregion

        #region Properties
        /// <summary>
        /// Every setter stores the value unchanged and notifies even when it equals the old one.
        /// There is no range check, so a FirstColumn above LastColumn or a negative ScanRate is
        /// kept as given.
        /// </summary>
        internal ExposureMode ExposureMode
        {
            get => exposureMode; 
            set
            {
                exposureMode = value;
                NotifyOfPropertyChange(() => ExposureMode);
            }
        }

        public int ScanRate
        {
            get => scanRate;
            set
            {
                scanRate = value;
                NotifyOfPropertyChange(() => ScanRate);
            }
        }

        public DataFormat ActiveResolution
        {
            get => activeResolution;
            set
            {
                activeResolution = value;
                NotifyOfPropertyChange(() => ActiveResolution);
            }
        }

        public int FirstColumn
        {
            get => firstColumn;
            set
            {
                firstColumn = value;
                NotifyOfPropertyChange(() => FirstColumn);
            }
        }

        public int LastColumn
        {
            get => lastColumn;
            set
            {
                lastColumn = value;
                NotifyOfPropertyChange(() => LastColumn);
            }
        }        
        #endregion
    }
}
