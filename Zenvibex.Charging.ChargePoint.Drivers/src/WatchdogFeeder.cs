/*
 * Keeps the connectors controller's watchdog fed by calling WatchdogStart on a timer that fires
 * immediately and then every 30 seconds. A second Start without a Stop in between throws
 * NotSupportedException. Stop disposes the timer and clears it, so Start can run again afterwards.
 */
using System;
using System.Threading;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class WatchdogFeeder : IWatchdogFeeder
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly TimeSpan Frequency = TimeSpan.FromSeconds(30);

        private readonly IConnectorsController _connectorsController;
        private System.Threading.Timer _feedingTimer;

        public WatchdogFeeder(IConnectorsController connectorsController)
        {
            _connectorsController = connectorsController;
        }

        public void Start()
        {
            if (_feedingTimer != null)
            {
                throw new NotSupportedException("This feeder is already running.");
            }

            // A due time of zero makes the first feed happen right away on a thread-pool thread,
            // then repeat at Frequency.
            _feedingTimer = new System.Threading.Timer(FeedingTimer_Tick, null, TimeSpan.Zero, Frequency);
            _log.Info("Feeding started.");
        }
        public void Stop()
        {
            _feedingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _feedingTimer.Dispose();
            // Clearing the field is what lets a later Start pass its already-running check.
            _feedingTimer = null;
            _log.Info("Feeding stopped.");
        }

        private void FeedingTimer_Tick(object notUsed)
        {
            try
            {
                _connectorsController.WatchdogStart();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the timer keeps firing and the next tick
                // tries again.
                _log.Error(ex, "Could not feed watchdog. This could result in ConnectorsController resetting SOM.");
            }
        }
    }
}
