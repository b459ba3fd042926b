/*
 * Exposes one scan head's configuration as bindable properties for an editor view. Each getter
 * reads ScanHead.Configuration and falls back to a fixed value while no head is assigned; each
 * setter returns early on an unchanged value, writes through to the configuration, reports any
 * exception in a message box and the log, and then raises change notification. The laser-on and
 * camera-exposure times are edited as min/default/max triples: a setter first moves a neighbouring
 * value so the triple stays ordered, then passes all three to the configuration in one call.
 * SetConfigurationAll publishes this view model with SaveAllRequest raised so a subscriber can
 * copy the configuration to every head.
 */
using System;
using System.Windows;
using Caliburn.Micro;
using JoeScan.Pinchot;
using MvvmDialogs;
using NLog;

namespace SensorTester.ViewModels
{
    public class EditConfigurationViewModel : Screen
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IDialogService dialogService;
        private readonly IEventAggregator eventAggregator;
        private ScanHead scanHead;

        #region ScanHeadConfiguration Properties

        public double PhaseOffset
        {
            get { return ScanHead?.Configuration.ScanPhaseOffset ?? 0.0; }
            set
            {
                // An equal value returns here, so nothing is written and no notification is
                // raised.
                if (value.Equals(ScanHead.Configuration.ScanPhaseOffset))
                {
                    return;
                }

                // Failures are reported rather than rethrown, and the notification below still
                // fires, so the bound control re-reads the getter and shows whatever the
                // configuration now holds.
                try
                {
                    ScanHead.Configuration.ScanPhaseOffset = value;
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }

                NotifyOfPropertyChange(() => PhaseOffset);
            }
        }

        public int LaserDetectionThreshold
        {
            // These fallbacks, like the ones in the other getters, are shown only while ScanHead
            // is null.
            get { return ScanHead?.Configuration.LaserDetectionThreshold ?? 120; }
            set
            {
                if (value == ScanHead.Configuration.LaserDetectionThreshold)
                {
                    return;
                }

                try
                {
                    ScanHead.Configuration.LaserDetectionThreshold = value;
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }

                NotifyOfPropertyChange(() => LaserDetectionThreshold);
            }
        }

        public int SaturationThreshold
        {
            get { return ScanHead?.Configuration.SaturationThreshold ?? 800; }
            set
            {
                if (value == ScanHead.Configuration.SaturationThreshold)
                {
                    return;
                }

                try
                {
                    ScanHead.Configuration.SaturationThreshold = value;
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }

                NotifyOfPropertyChange(() => SaturationThreshold);
            }
        }

        public int SaturatedPercentage
        {
            get { return ScanHead?.Configuration.SaturatedPercentage ?? 30; }
            set
            {
                if (value == ScanHead.Configuration.SaturatedPercentage)
                {
                    return;
                }

                try
                {
                    ScanHead.Configuration.SaturatedPercentage = value;
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }

                NotifyOfPropertyChange(() => SaturatedPercentage);
            }
        }

        public double MinLaserOn
        {
            get { return ScanHead?.Configuration.MinLaserOnTime ?? 100.0; }
            set
            {
                if (value.Equals(ScanHead.Configuration.MinLaserOnTime))
                {
                    return;
                }

                // Raising the minimum above the default first pushes the default up through its
                // own setter. Example with 100/500/1000: setting 600 makes DefaultLaserOn call
                // SetLaserOnTime(100, 600, 1000), since the configuration still holds 100, and
                // then this setter calls SetLaserOnTime(600, 600, 1000).
                if (value > DefaultLaserOn)
                {
                    DefaultLaserOn = value;
                }

                try
                {
                    ScanHead.Configuration.SetLaserOnTime(value, DefaultLaserOn, MaxLaserOn);
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }
                NotifyOfPropertyChange(() => MinLaserOn);
            }
        }

        public double DefaultLaserOn
        {
            get { return ScanHead?.Configuration.DefaultLaserOnTime ?? 500.0; }
            set
            {
                if (value.Equals(ScanHead.Configuration.DefaultLaserOnTime))
                {
                    return;
                }

                // The default drags whichever bound it crosses. Example with 100/500/1000: setting
                // 50 runs the MinLaserOn setter, which sends (50, 500, 1000), and then this setter
                // sends (50, 50, 1000).
                if (value > MaxLaserOn)
                {
                    MaxLaserOn = value;
                }
                else if (value < MinLaserOn)
                {
                    MinLaserOn = value;
                }

                try
                {
                    ScanHead.Configuration.SetLaserOnTime(MinLaserOn, value, MaxLaserOn);
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }
                NotifyOfPropertyChange(() => DefaultLaserOn);
            }
        }

        public double MaxLaserOn
        {
            get { return ScanHead?.Configuration.MaxLaserOnTime ?? 1000.0; }
            set
            {
                if (value.Equals(ScanHead.Configuration.MaxLaserOnTime))
                {
                    return;
                }

                // Lowering the maximum below the default pulls the default down first, and that
                // setter may in turn lower the minimum.
                if (value < DefaultLaserOn)
                {
                    DefaultLaserOn = value;
                }

                try
                {
                    ScanHead.Configuration.SetLaserOnTime(MinLaserOn, DefaultLaserOn, value);
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }
                NotifyOfPropertyChange(() => MaxLaserOn);
            }
        }

        public double MinCameraExposure
        {
            get { return ScanHead?.Configuration.MinCameraExposureTime ?? 10000.0; }
            set
            {
                if (value.Equals(ScanHead?.Configuration.MinCameraExposureTime))
                {
                    return;
                }

                // Same ordering rule as MinLaserOn, applied to the camera exposure triple.
                if (value > DefaultCameraExposure)
                {
                    DefaultCameraExposure = value;
                }

                try
                {
                    ScanHead.Configuration.SetCameraExposureTime(value, DefaultCameraExposure, MaxCameraExposure);
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }
                NotifyOfPropertyChange(() => MinCameraExposure);
            }
        }

        public double DefaultCameraExposure
        {
            get { return ScanHead?.Configuration.DefaultCameraExposureTime ?? 500000.0; }
            set
            {
                if (value.Equals(ScanHead.Configuration.DefaultCameraExposureTime))
                {
                    return;
                }

                // Same cascade as DefaultLaserOn: a value above the maximum raises it, a value
                // below the minimum lowers it, and only then is the full triple sent.
                if (value > MaxCameraExposure)
                {
                    MaxCameraExposure = value;
                }
                else if (value < MinCameraExposure)
                {
                    MinCameraExposure = value;
                }

                try
                {
                    ScanHead.Configuration.SetCameraExposureTime(MinCameraExposure, value, MaxCameraExposure);
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }
                NotifyOfPropertyChange(() => DefaultCameraExposure);
            }
        }

        public double MaxCameraExposure
        {
            get { return ScanHead?.Configuration.MaxCameraExposureTime ?? 1000000.0; }
            set
            {
                if (value.Equals(ScanHead.Configuration.MaxCameraExposureTime))
                {
                    return;
                }

                // Pulls the default exposure down before the triple is sent, keeping min, default
                // and max in order.
                if (value < DefaultCameraExposure)
                {
                    DefaultCameraExposure = value;
                }

                try
                {
                    ScanHead.Configuration.SetCameraExposureTime(MinCameraExposure, DefaultCameraExposure, value);
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }
                NotifyOfPropertyChange(() => MaxCameraExposure);
            }
        }

        public int AverageIntensity
        {
            get { return ScanHead?.Configuration.AverageIntensity ?? 150; }
            set
            {
                if (value == ScanHead.Configuration.AverageIntensity)
                {
                    return;
                }

                try
                {
                    ScanHead.Configuration.AverageIntensity = value;
                }
                catch (Exception e)
                {
                    DisplayConfigurationException(e);
                }

                NotifyOfPropertyChange(() => AverageIntensity);
            }
        }
        #endregion ScanHeadConfiguration Properties

        /// <summary>
        /// By the Caliburn.Micro naming convention these guards enable the SetConfigurationAll and
        /// SetDefault actions, which need a head to work on.
        /// </summary>
        public bool CanSetConfigurationAll
        {
            get { return scanHead != null; }
        }

        public bool CanSetDefault
        {
            get { return scanHead != null; }
        }

        public ScanHead ScanHead
        {
            get { return scanHead; }
            set
            {
                scanHead = value;
                // A head with no configuration is given a default one so the getters have values
                // to read.
                if (scanHead != null && scanHead.Configuration == null)
                {
                    scanHead.Configure(new ScanHeadConfiguration());
                }
                // Every bound value and both guards depend on the head, so all of them are
                // refreshed after a swap.
                NotifyOfPropertyChange(() => PhaseOffset);
                NotifyOfPropertyChange(() => LaserDetectionThreshold);
                NotifyOfPropertyChange(() => SaturationThreshold);
                NotifyOfPropertyChange(() => SaturatedPercentage);
                NotifyOfPropertyChange(() => MinLaserOn);
                NotifyOfPropertyChange(() => DefaultLaserOn);
                NotifyOfPropertyChange(() => MaxLaserOn);
                NotifyOfPropertyChange(() => MinCameraExposure);
                NotifyOfPropertyChange(() => DefaultCameraExposure);
                NotifyOfPropertyChange(() => MaxCameraExposure);
                NotifyOfPropertyChange(() => AverageIntensity);
                NotifyOfPropertyChange(() => CanSetConfigurationAll);
                NotifyOfPropertyChange(() => CanSetDefault);
            }
        }

        /// <summary>
        /// True, if the user has requested to save the configuration to all connected scan heads.
        /// </summary>
        public bool SaveAllRequest { get; private set; }

        public EditConfigurationViewModel(IEventAggregator eventAggregator, IDialogService dialogService)
        {
            this.eventAggregator = eventAggregator;
            this.dialogService = dialogService;
        }

        private void DisplayConfigurationException(Exception e)
        {
            // The message names the head by ID, so this is only reached once a head is assigned.
            var errorMessage = $"{e.GetType()} caught trying to set configuration on scan head {scanHead.ID}: {e.Message}";
            dialogService.ShowMessageBox(this, errorMessage, $"{e.GetType()}", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            Log.Error(errorMessage);
        }

        /// <summary>
        /// The flag is true only while the event is published. PublishOnCurrentThread runs handlers
        /// synchronously on this thread, so a handler sees true, and any later publication of this
        /// view model sees false.
        /// </summary>
        public void SetConfigurationAll()
        {
            SaveAllRequest = true;
            eventAggregator.PublishOnCurrentThread(this);
            SaveAllRequest = false;
        }

        public void SetDefault()
        {
            // Replaces the head's configuration with a fresh default one, then refreshes the same
            // properties as the ScanHead setter.
            ScanHead.Configure(new ScanHeadConfiguration());
            NotifyOfPropertyChange(() => PhaseOffset);
            NotifyOfPropertyChange(() => LaserDetectionThreshold);
            NotifyOfPropertyChange(() => SaturationThreshold);
            NotifyOfPropertyChange(() => SaturatedPercentage);
            NotifyOfPropertyChange(() => MinLaserOn);
            NotifyOfPropertyChange(() => DefaultLaserOn);
            NotifyOfPropertyChange(() => MaxLaserOn);
            NotifyOfPropertyChange(() => MinCameraExposure);
            NotifyOfPropertyChange(() => DefaultCameraExposure);
            NotifyOfPropertyChange(() => MaxCameraExposure);
            NotifyOfPropertyChange(() => AverageIntensity);
            NotifyOfPropertyChange(() => CanSetConfigurationAll);
            NotifyOfPropertyChange(() => CanSetDefault);
        }
    }
}
