// Stand-in for the scanner API (namespace JoeScan.Pinchot): the in-process simulation behind
// ScanSystem and ScanHead. While a scan runs, a background thread builds one profile per valid
// camera of each head every scan period and queues it. Each head looks at the sample alignment
// fixture.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace JoeScan.Pinchot
{
    internal enum ScanKind { Data, Image, Subpixel }

    /// <summary>What a scan delivers: kind, column step (1, 2 or 4), brightness and column range.</summary>
    internal sealed class ScanSettings
    {
        public ScanKind Kind = ScanKind.Data;
        public int Step = 1;
        public bool HasBrightness = true;
        public int FirstColumn;
        public int LastColumn = Simulator.Columns - 1;

        public static ScanSettings ForData(DataFormat format, int firstColumn, int lastColumn)
        {
            var settings = new ScanSettings { FirstColumn = firstColumn, LastColumn = lastColumn };
            switch (format)
            {
                case DataFormat.XYFullLMFull: break;
                case DataFormat.XYHalfLMHalf: settings.Step = 2; break;
                case DataFormat.XYQuarterLMQuarter: settings.Step = 4; break;
                case DataFormat.XYFull: settings.HasBrightness = false; break;
                case DataFormat.XYHalf: settings.Step = 2; settings.HasBrightness = false; break;
                case DataFormat.XYQuarter: settings.Step = 4; settings.HasBrightness = false; break;
                default: throw new ArgumentException($"Unknown data format {format}.", nameof(format));
            }

            return settings;
        }
    }

    /// <summary>A FIFO of profiles that drops its oldest entries once it holds Capacity of them.</summary>
    internal sealed class ProfileQueue
    {
        private readonly BlockingCollection<Profile> items = new BlockingCollection<Profile>(new ConcurrentQueue<Profile>());

        public int Capacity { get; set; } = 1000;

        /// <summary>Returns how many old profiles were dropped to make room.</summary>
        public int Add(Profile profile)
        {
            int evicted = 0;
            while (items.Count >= Capacity && items.TryTake(out _))
            {
                evicted++;
            }

            items.Add(profile);
            return evicted;
        }

        public bool TryTake(out Profile profile, int millisecondsTimeout, CancellationToken token) =>
            items.TryTake(out profile, millisecondsTimeout, token);

        public void Clear()
        {
            while (items.TryTake(out _))
            {
                // Discard.
            }
        }
    }

    /// <summary>One running scan: a background thread feeding a queue at the scan rate.</summary>
    internal sealed class ScanRun
    {
        private readonly Thread thread;
        private volatile bool stopping;

        public ScanRun(IEnumerable<ScanHead> heads, double rate, ScanSettings settings, ProfileQueue queue, ScanSystem system)
        {
            // Written so that NaN fails too.
            if (!(rate > 0) || double.IsInfinity(rate))
            {
                throw new ArgumentException($"Scan rate must be a positive number of Hz, not {rate}.", nameof(rate));
            }

            var scanned = heads.Where(h => h.Enabled).ToArray();
            queue.Clear();
            // An image is 1.5 MB, so far fewer of them are kept.
            queue.Capacity = settings.Kind == ScanKind.Image ? 16 : 1000;
            thread = new Thread(() => Run(scanned, 1.0 / rate, settings, queue, system))
            {
                IsBackground = true,
                Name = "Simulated scan",
            };
            thread.Start();
        }

        public void Stop()
        {
            stopping = true;
            if (Thread.CurrentThread != thread)
            {
                thread.Join();
            }
        }

        private void Run(ScanHead[] heads, double period, ScanSettings settings, ProfileQueue queue, ScanSystem system)
        {
            var clock = Stopwatch.StartNew();
            double due = 0;
            long encoder = 0;
            while (!stopping)
            {
                double now = clock.Elapsed.TotalSeconds;
                if (now < due)
                {
                    Thread.Sleep(Math.Max(1, (int)((due - now) * 1000)));
                    continue;
                }

                foreach (var head in heads)
                {
                    for (int camera = 0; camera < head.Status.NumValidCameras; camera++)
                    {
                        var profile = Simulator.CreateProfile(head, (Camera)camera, encoder, settings, out int bytes);
                        system.Record(bytes, queue.Add(profile));
                    }
                }

                encoder++;
                // Catches up after a late wake-up, but never by more than a second's worth.
                due = Math.Max(due + period, now - 1.0);
            }
        }
    }

    /// <summary>
    /// The simulated head: across a 30 inch field of view it sees the upper outline of the sample
    /// fixture (Fixtures/AlignmentFixture.txt), a bar at 10 inches with round bars of radius 2
    /// centred at (±8, 12) on it. Camera column c sees camera X = −15 + 30·c/1455; the point goes
    /// to mill coordinates through the camera's alignment and is kept only inside the head's window.
    /// </summary>
    internal static class Simulator
    {
        public const int Columns = 1456;
        public const int Rows = 1088;
        private const double BarTop = 10.0;
        private const double RoundBarX = 8.0;
        private const double RoundBarY = 12.0;
        private const double RoundBarRadius = 2.0;
        private const double HalfFieldWidth = 15.0;
        private const int LaserRow = 500;
        private const byte Background = 8;
        private const int HeaderBytes = 32;
        private const int PacketBytes = 8192;

        private static readonly AlignmentParameters NoAlignment =
            new AlignmentParameters(0, 0, 0, ScanHeadOrientation.Normal);

        public static long PacketsFor(int bytes) => (bytes + PacketBytes - 1) / PacketBytes;

        public static Profile CreateProfile(ScanHead head, Camera camera, long encoder, ScanSettings settings, out int bytes)
        {
            var configuration = head.Configuration ?? new ScanHeadConfiguration();
            var alignment = head.Alignment.TryGetValue(camera, out var a) ? a : NoAlignment;
            var window = head.Window;

            var points = new Point2D[Columns];
            int valid = 0;
            for (int c = 0; c < Columns; c++)
            {
                points[c] = Point2D.Invalid;
                if (c < settings.FirstColumn || c > settings.LastColumn || c % settings.Step != 0)
                {
                    continue;
                }

                double x = ColumnToX(c);
                var seen = new Point2D(x, TargetY(x), settings.HasBrightness ? BrightnessAt(c) : 1);
                var mill = alignment.CameraToMill(seen);
                if (window.Contains(mill))
                {
                    points[c] = mill;
                    valid++;
                }
            }

            var profile = new Profile
            {
                ScanHeadID = head.ID,
                Camera = camera,
                EncoderValues = new Dictionary<Encoder, long> { { Encoder.Encoder0, encoder } },
                // The configuration holds the exposure in nanoseconds, the profile in microseconds.
                ExposureTime = configuration.DefaultCameraExposureTime / 1000,
                LaserOnTime = configuration.DefaultLaserOnTime,
                RawPoints = points,
            };

            // Bytes as a head would send them: a header, then 2 + 2 bytes of X and Y per point
            // and 1 of brightness, or the image, or 2 + 2 bytes of position per column.
            bytes = HeaderBytes;
            switch (settings.Kind)
            {
                case ScanKind.Data:
                    bytes += valid * (settings.HasBrightness ? 5 : 4);
                    break;
                case ScanKind.Image:
                    profile.Image = CreateImage();
                    profile.CameraCoordinates = CreateLaserLine();
                    bytes += Columns * Rows;
                    break;
                case ScanKind.Subpixel:
                    profile.CameraCoordinates = CreateLaserLine();
                    bytes += Columns * 4;
                    break;
            }

            return profile;
        }

        private static double ColumnToX(int column) => -HalfFieldWidth + 2 * HalfFieldWidth * column / (Columns - 1);

        /// <summary>The fixture's top at camera X: the bar, or a round bar where it stands above it.</summary>
        private static double TargetY(double x)
        {
            double dx = Math.Abs(x) - RoundBarX;
            return Math.Abs(dx) < RoundBarRadius ? RoundBarY + Math.Sqrt(RoundBarRadius * RoundBarRadius - dx * dx) : BarTop;
        }

        /// <summary>1 at the edges of the view, 255 in the middle.</summary>
        private static int BrightnessAt(int column) =>
            1 + (int)Math.Round(254 * Math.Sin(Math.PI * column / (Columns - 1)));

        /// <summary>Dark background with a three-row laser line centred on LaserRow.</summary>
        private static byte[] CreateImage()
        {
            var image = Enumerable.Repeat(Background, Columns * Rows).ToArray();
            for (int c = 0; c < Columns; c++)
            {
                byte centre = (byte)BrightnessAt(c);
                byte edge = (byte)Math.Max((int)Background, centre / 2);
                image[(LaserRow - 1) * Columns + c] = edge;
                image[LaserRow * Columns + c] = centre;
                image[(LaserRow + 1) * Columns + c] = edge;
            }

            return image;
        }

        /// <summary>The laser line in camera coordinates: X = row × 32, Y = column.</summary>
        private static Point2D[] CreateLaserLine() =>
            Enumerable.Range(0, Columns).Select(c => new Point2D(LaserRow * 32, c, BrightnessAt(c))).ToArray();
    }
}
