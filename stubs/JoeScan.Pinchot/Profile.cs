// Stand-in for the scanner API (namespace JoeScan.Pinchot): one profile from one camera of one
// simulated head, as SensorTester reads it (points, encoder values, times, image data).
using System.Collections.Generic;
using System.Linq;

namespace JoeScan.Pinchot
{
    public class Profile
    {
        internal Profile()
        {
        }

        public uint ScanHeadID { get; internal set; }
        public Camera Camera { get; internal set; }
        public IReadOnlyDictionary<Encoder, long> EncoderValues { get; internal set; }

        /// <summary>Camera exposure time in microseconds.</summary>
        public double ExposureTime { get; internal set; }

        /// <summary>Laser on time in microseconds.</summary>
        public double LaserOnTime { get; internal set; }

        /// <summary>Always one point per camera column (1456); invalid points are NaN, NaN, 0.</summary>
        public Point2D[] RawPoints { get; internal set; }

        public int ValidPointCount => RawPoints.Count(p => p.IsValid);

        /// <summary>1456 × 1088 bytes, row-major; null unless the system scans images.</summary>
        public byte[] Image { get; internal set; }

        /// <summary>
        /// Laser line position per column, X = image row × 32 and Y = column; null unless the
        /// system scans images or subpixel data.
        /// </summary>
        public Point2D[] CameraCoordinates { get; internal set; }

        public IEnumerable<Point2D> GetValidXYPoints() => RawPoints.Where(p => p.IsValid).ToArray();
    }
}
