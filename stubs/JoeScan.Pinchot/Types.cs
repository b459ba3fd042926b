// Stand-in for the scanner API (namespace JoeScan.Pinchot): the enums, the Point2D value, the
// head status, the communication statistics and the GetValueOrDefault helper that SensorTester
// calls, written from those calls.
using System;
using System.Collections.Generic;

namespace JoeScan.Pinchot
{
    public enum Camera { CameraA, CameraB }

    public enum Encoder { Encoder0 }

    /// <summary>XY resolution (every column, every 2nd or every 4th) with or without brightness (LM).</summary>
    public enum DataFormat { XYFullLMFull, XYHalfLMHalf, XYQuarterLMQuarter, XYFull, XYHalf, XYQuarter }

    public enum AllDataFormat { XYFull }

    public enum SubpixelDataFormat { Subpixel }

    public enum ExposureMode { Interleaved, Simultaneous }

    /// <summary><c>Normal</c> is the same value as <c>CableIsUpstream</c>.</summary>
    public enum ScanHeadOrientation { CableIsUpstream, CableIsDownstream, Normal = CableIsUpstream }

    /// <summary>A point in inches with its brightness. Invalid points are NaN, NaN, 0.</summary>
    public struct Point2D
    {
        public Point2D(double x, double y, int brightness)
        {
            X = x;
            Y = y;
            Brightness = brightness;
        }

        public double X { get; }
        public double Y { get; }
        public int Brightness { get; }

        internal static Point2D Invalid => new Point2D(double.NaN, double.NaN, 0);

        internal bool IsValid => !double.IsNaN(X) && !double.IsNaN(Y);
    }

    public class ScanHeadStatus
    {
        public int NumValidCameras { get; } = 2;
        public int NumValidEncoders { get; } = 1;
    }

    /// <summary>Counts since the system connected; DataRate is bytes per second over the last period.</summary>
    public class CommStatsEventArgs : EventArgs
    {
        public long CompleteProfilesReceived { get; internal set; }
        public long Evicted { get; internal set; }
        public long DataRate { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long BadPackets { get; internal set; }
        public long GoodPackets { get; internal set; }
    }

    /// <summary>.NET Framework 4.8 has no GetValueOrDefault for dictionaries; profiles need it.</summary>
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out var value) ? value : default(TValue);
    }
}
