namespace SensorTester.Models
{
    /// <summary>
    /// The scan modes in the order ScanModeViewModel.ModeList offers them.
    /// </summary>
    public enum ScanMode
    {
        Image,
        Data,
        SubPixel,
        LaserReturnIntensity,
        AutoAlignment
    }
}
