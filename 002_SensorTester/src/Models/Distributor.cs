/*
 * Moves profiles from a ScanSystem to the event aggregator on a background thread, started in the
 * constructor, that runs until the given token is cancelled. Each non-null profile taken is
 * published on the UI thread, so handlers receive it there. As a background thread it does not
 * keep the process alive, and no reference to it is kept.
 */
using System;
using System.Threading;
using Caliburn.Micro;
using JoeScan.Pinchot;

namespace SensorTester.Models
{
    public class Distributor
    {
        private readonly ScanSystem scanSystem;
        private readonly IEventAggregator eventAggregator;

        public Distributor(ScanSystem scanSystem, IEventAggregator eventAggregator, CancellationToken token)
        {
            this.scanSystem = scanSystem;
            this.eventAggregator = eventAggregator;

            var thread = new Thread(() => { ThreadMain(token); })
                {Priority = ThreadPriority.Normal, IsBackground = true};
            thread.Start();
        }

        private void ThreadMain(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    // Cancellation ends the loop through an OperationCanceledException, which is
                    // caught below.
                    token.ThrowIfCancellationRequested();
                    Profile profile;
                    scanSystem.TryTakeNextProfile(out profile, token);
                    if (profile != null)
                    {
                        eventAggregator.PublishOnUIThread(profile);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                //  ignore
            }
        }
    }
}
