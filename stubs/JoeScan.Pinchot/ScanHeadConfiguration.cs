// Stand-in for the scanner API (namespace JoeScan.Pinchot): a head's scan configuration with
// the defaults SensorTester's configuration editor falls back to. Laser on time and camera
// exposure are set as ordered min/default/max trios.
using System;
using Newtonsoft.Json;

namespace JoeScan.Pinchot
{
    public class ScanHeadConfiguration
    {
        public double ScanPhaseOffset { get; set; }
        public int LaserDetectionThreshold { get; set; } = 120;
        public int SaturationThreshold { get; set; } = 800;
        public int SaturatedPercentage { get; set; } = 30;
        public int AverageIntensity { get; set; } = 150;

        // [JsonProperty] lets ScanSystem.LoadScanHeads restore the private setters.
        [JsonProperty] public double MinLaserOnTime { get; private set; } = 100;
        [JsonProperty] public double DefaultLaserOnTime { get; private set; } = 500;
        [JsonProperty] public double MaxLaserOnTime { get; private set; } = 1000;
        [JsonProperty] public double MinCameraExposureTime { get; private set; } = 10000;
        [JsonProperty] public double DefaultCameraExposureTime { get; private set; } = 500000;
        [JsonProperty] public double MaxCameraExposureTime { get; private set; } = 1000000;

        public void SetLaserOnTime(double minTime, double defaultTime, double maxTime)
        {
            CheckOrder(minTime, defaultTime, maxTime, "laser on time");
            MinLaserOnTime = minTime;
            DefaultLaserOnTime = defaultTime;
            MaxLaserOnTime = maxTime;
        }

        public void SetCameraExposureTime(double minTime, double defaultTime, double maxTime)
        {
            CheckOrder(minTime, defaultTime, maxTime, "camera exposure time");
            MinCameraExposureTime = minTime;
            DefaultCameraExposureTime = defaultTime;
            MaxCameraExposureTime = maxTime;
        }

        internal ScanHeadConfiguration Copy() => (ScanHeadConfiguration)MemberwiseClone();

        private static void CheckOrder(double min, double def, double max, string what)
        {
            // Written so that NaN fails too.
            if (!(min <= def && def <= max))
            {
                throw new ArgumentException($"The {what} must satisfy min <= default <= max (got {min}, {def}, {max}).");
            }
        }
    }
}
