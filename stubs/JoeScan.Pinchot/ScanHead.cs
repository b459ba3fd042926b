// Stand-in for the scanner API (namespace JoeScan.Pinchot): one simulated scan head with its
// alignment, configuration and window, and the single-head scanning SensorTester's
// auto-alignment screen uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace JoeScan.Pinchot
{
    public class ScanHead
    {
        private readonly object sync = new object();
        private readonly ProfileQueue queue = new ProfileQueue();
        private ScanRun run;
        // Replaced whole on every change, so the scan thread always reads a complete set.
        private Dictionary<Camera, AlignmentParameters> alignment = new Dictionary<Camera, AlignmentParameters>();

        internal ScanHead(ScanSystem owner, uint serialNumber, uint id)
        {
            Owner = owner;
            SerialNumber = serialNumber;
            ID = id;
        }

        /// <summary>The system the head belongs to; null once removed from it.</summary>
        internal ScanSystem Owner { get; set; }

        public uint ID { get; }
        public uint SerialNumber { get; }

        /// <summary>Null until the system first connects.</summary>
        public IPAddress IPAddress { get; internal set; }

        public bool Enabled { get; } = true;
        public ScanHeadStatus Status { get; } = new ScanHeadStatus();

        /// <summary>Per camera; empty until an alignment is set.</summary>
        public IReadOnlyDictionary<Camera, AlignmentParameters> Alignment => alignment;

        /// <summary>Null until Configure is called.</summary>
        public ScanHeadConfiguration Configuration { get; private set; }

        /// <summary>Without constraints (every point kept) until a window is set.</summary>
        public ScanWindow Window { get; private set; } = new ScanWindow(Enumerable.Empty<WindowConstraint>());

        /// <summary>Sets the same alignment for every camera. Roll is in degrees.</summary>
        public void SetAlignment(double roll, double shiftX, double shiftY, ScanHeadOrientation orientation)
        {
            SetAlignment(new AlignmentParameters(roll, shiftX, shiftY, orientation));
        }

        /// <summary>Sets the same alignment for every camera.</summary>
        public void SetAlignment(AlignmentParameters alignmentParameters)
        {
            var parameters = alignmentParameters ?? throw new ArgumentNullException(nameof(alignmentParameters));
            alignment = Enumerable.Range(0, Status.NumValidCameras).ToDictionary(camera => (Camera)camera, camera => parameters);
        }

        public void SetWindow(ScanWindow window)
        {
            Window = window ?? throw new ArgumentNullException(nameof(window));
        }

        /// <summary>Keeps a copy, so one configuration object can be given to several heads.</summary>
        public void Configure(ScanHeadConfiguration configuration)
        {
            Configuration = configuration?.Copy() ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <summary>
        /// Scans this head alone, into its own queue, while its system is connected. A scan still
        /// running is replaced.
        /// </summary>
        public void StartScanning(double rate, AllDataFormat format)
        {
            lock (sync)
            {
                if (Owner == null || !Owner.IsConnected)
                {
                    throw new InvalidOperationException($"Scan head {ID} is not connected.");
                }

                StopScanning();
                run = new ScanRun(new[] { this }, rate, new ScanSettings { HasBrightness = false }, queue, Owner);
            }
        }

        /// <summary>Waits for the next profile; throws once the head stops with nothing left to take.</summary>
        public Profile TakeNextProfile()
        {
            while (true)
            {
                if (queue.TryTake(out var profile, 100, CancellationToken.None))
                {
                    return profile;
                }

                if (run == null)
                {
                    throw new InvalidOperationException($"Scan head {ID} is not scanning.");
                }
            }
        }

        /// <summary>Takes a profile if one is ready, without waiting.</summary>
        public bool TryTakeNextProfile(out Profile profile) => queue.TryTake(out profile, 0, CancellationToken.None);

        public void StopScanning() => Interlocked.Exchange(ref run, null)?.Stop();

        /// <summary>Puts back per-camera alignments read from a file.</summary>
        internal void RestoreAlignment(Dictionary<Camera, AlignmentParameters> saved) => alignment = saved;
    }
}
