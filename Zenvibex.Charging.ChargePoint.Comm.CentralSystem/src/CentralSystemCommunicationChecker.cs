/*
 * Watches for silence from the central system and, once the silence lasts long enough, enqueues a
 * charge point stopping event, unless charging is in progress or ended recently. A single
 * System.Threading.Timer drives CheckCommunication. Start arms it, ResponseReceived restarts the
 * silence stopwatch and rearms it, ChargingStopped restarts the after-charging stopwatch, and Stop
 * disarms it. Timer changes and the restart decision run under _lockThis, so the timer callback
 * and calls from other threads do not interleave there.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    internal class CentralSystemCommunicationChecker : ICentralSystemCommunicationChecker
    {
        private readonly object _lockThis = new object();

        /// <summary>
        /// One timer serves both waits. SafeTimerChange always passes the Ethernet reset interval
        /// as its period, and each callback first parks the timer, so the branch taken in
        /// CheckCommunication sets the next wake-up explicitly.
        /// </summary>
        private readonly Timer _communicationTimeoutTimer;

        /// <summary>
        /// Upper bound for any delay given to SetCommunicationTimer, and the period passed to the
        /// timer.
        /// </summary>
        private readonly TimeSpan _noCommunicationEthernetResetInterval;
        /// <summary>
        /// Once the silence is at least this long, CheckCommunication takes the restart path.
        /// </summary>
        private readonly TimeSpan _noCommunicationChargerResetInterval;

        /// <summary>
        /// Start starts this stopwatch and ChargingStopped restarts it. Reset in the charging
        /// branch stops it, so a later silent check restarts at once unless ChargingStopped runs
        /// again.
        /// </summary>
        private readonly Stopwatch _timeSinceStopCharging = new Stopwatch();
        private readonly TimeSpan _afterChargingWaitInterval;

        /// <summary>
        /// A callback that was already queued when Stop ran sees false here and exits without
        /// rearming the timer.
        /// </summary>
        private bool _isRunning;
        private readonly Stopwatch _timeSinceLastCommunication = new Stopwatch();

        public CentralSystemCommunicationChecker(TimeSpan noCommunicationEthernetResetInterval,
            TimeSpan noCommunicationChargerResetInterval, TimeSpan afterChargingWaitInterval)
        {
            _noCommunicationEthernetResetInterval = noCommunicationEthernetResetInterval;
            _noCommunicationChargerResetInterval = noCommunicationChargerResetInterval;
            _afterChargingWaitInterval = afterChargingWaitInterval;

            // Created disarmed; Start arms it.
            _communicationTimeoutTimer = new Timer(
                CheckCommunication, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Initialize(Func<bool> hasCommunicationFunc)
        {
        }

        private void CheckCommunication(object state)
        {
            // Parks the timer first, so only the branches below decide when the next check
            // happens.
            SafeTimerChange("CheckCommunication started", Const.InfiniteTimeSpan);

            _log.Verbose("CheckCommunication running");

            TimeSpan timeSinceLastCommunication = TimeSpan.MinValue;
            try
            {
                timeSinceLastCommunication = _timeSinceLastCommunication.Elapsed;

                lock (_lockThis)
                {
                    // After Stop the check returns here, and the timer stays parked.
                    if (!_isRunning)
                    {
                        return;
                    }

                    // Example: with a 30 min charger interval, 31 min of silence takes the restart
                    // path, while 29 min only rearms the timer.
                    if (timeSinceLastCommunication >= _noCommunicationChargerResetInterval)
                    {
                        // While any EVSE is charging, the restart is postponed by the
                        // after-charging wait and decided again on the next wake-up.
                        bool isCharging = IsCharging();
                        _log.Debug($"IsCharging = {isCharging}");
                        if (isCharging)
                        {
                            // Reset also stops the stopwatch, so once charging ends the restart
                            // follows at once unless ChargingStopped starts the grace period.
                            _timeSinceStopCharging.Reset();

                            SetCommunicationTimer("CheckCommunication - is charging", _afterChargingWaitInterval);
                        }
                        else
                        {
                            // Grace period after charging. Example: a 10 min wait with charging
                            // stopped 4 min ago gives 6 min plus 3 s. SetCommunicationTimer then
                            // caps that at the Ethernet interval and adds 30 s.
                            if (_timeSinceStopCharging.IsRunning &&
                                _timeSinceStopCharging.Elapsed < _afterChargingWaitInterval)
                            {
                                TimeSpan remainingTime = _afterChargingWaitInterval - _timeSinceStopCharging.Elapsed;
                                if (remainingTime.TotalSeconds < 0)
                                {
                                    RestartChargePoint(timeSinceLastCommunication);
                                }
                                else
                                {
                                    remainingTime = remainingTime.Add(TimeSpan.FromSeconds(3));
                                    SetCommunicationTimer("CheckCommunication - no comm, wait after charging",
                                        remainingTime);
                                }
                            }
                            else
                            {
                                // Either no grace period is running or it has expired.
                                RestartChargePoint(timeSinceLastCommunication);
                            }
                        }
                    }
                    else
                    {
                        SetCommunicationTimer(string.Format("CheckCommunication (time since last communication: {0})",
                            timeSinceLastCommunication));
                    }
                }
            }
            catch (Exception e)
            {
                // A failed check still rearms the timer with the default interval, so checking
                // continues.
                SetCommunicationTimer(string.Format("CheckCommunication exception (time since last communication: {0})",
                    timeSinceLastCommunication));
                _log.Error(e);
            }
        }

        /// <summary>
        /// True when any EVSE in the event-thread snapshot reports active charging. A null snapshot
        /// or an exception yields false, which lets a restart go ahead.
        /// </summary>
        private bool IsCharging()
        {
            try
            {
                bool isCharging = false;

                EventThreadStateSnapshot state = EventThreadStateSnapshotProvider.Get();
                if (state == null)
                {
                    _log.Error("Got null EventThreadStateSnapshot!");
                    return false;
                }

                foreach (var evse in state.Evses)
                {
                    isCharging = isCharging || evse.ChargingData.IsActive;
                }

                return isCharging;
            }
            catch (Exception e)
            {
                _log.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Does not restart anything directly: it enqueues a stopping event with reason
        /// NoCommunicationWithCenter and rearms the timer so the check repeats if the silence
        /// continues. Without queue access it logs and returns without rearming.
        /// </summary>
        private void RestartChargePoint(TimeSpan timeSinceLastCommunication)
        {
            _log.Info($"Sending restart charge point command (time since last communications: {timeSinceLastCommunication})");

            IInternalEventQueueAccess eventQueueAccess = InternalEventQueueAccessProvider.Get();
            if (eventQueueAccess == null)
            {
                _log.Error("Cannot restart charge point. Got null InternalEventQueueAccess!");
                return;
            }

            var chargePointStoppingEvent = new ChargePointStoppingInternalEvent(ChargePointStopReason.NoCommunicationWithCenter);
            eventQueueAccess.Enqueue(chargePointStoppingEvent);

            SetCommunicationTimer("RestartChargePoint");
        }

        private void SetCommunicationTimer(string caller)
        {
            SetCommunicationTimer(caller, _noCommunicationEthernetResetInterval);
        }

        /// <summary>
        /// Example: with a 10 min Ethernet interval, a 15 min request is capped to 10 min, giving a
        /// wake-up after 10 min 30 s.
        /// </summary>
        private void SetCommunicationTimer(string caller, TimeSpan startAfter)
        {
            if (startAfter > _noCommunicationEthernetResetInterval)
            {
                startAfter = _noCommunicationEthernetResetInterval;
            }

            // communicationTimeoutTimer is used for both ChargePoint restart and eth0 restart. We always set it to the smaller interval,
            // in case there is still some check required before resetting eth0
            TimeSpan wakeUpInterval = (startAfter == Const.InfiniteTimeSpan) ? startAfter : startAfter.Add(TimeSpan.FromSeconds(30));
            SafeTimerChange(caller, wakeUpInterval);
        }

        /// <summary>
        /// The lock is re-entrant, so CheckCommunication and Start can call this while already
        /// holding _lockThis.
        /// </summary>
        private void SafeTimerChange(string caller, TimeSpan wakeUpInterval)
        {
            lock (_lockThis)
            {
                _log.Debug("{0}: Communication timer will be reset to {1}", caller, wakeUpInterval);
                _communicationTimeoutTimer.Change(wakeUpInterval, _noCommunicationEthernetResetInterval);
            }
        }


        /// <summary>
        /// Both stopwatches start here, so the after-charging grace also covers the first silence
        /// after start. If they are already running, Start leaves them running and does not zero
        /// them.
        /// </summary>
        public void Start()
        {
            lock (_lockThis)
            {
                _isRunning = true;

                _timeSinceLastCommunication.Start();
                _timeSinceStopCharging.Start();
                SetCommunicationTimer("Start");
            }
        }

        public void Stop()
        {
            lock (_lockThis)
            {
                _isRunning = false;

                // Only disarms the timer; the stopwatches keep running.
                _communicationTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Ignored while stopped. Otherwise it zeroes the silence stopwatch and pushes the next
        /// check out by the default interval.
        /// </summary>
        public void ResponseReceived()
        {
            lock (_lockThis)
            {
                if (_isRunning)
                {
                    _timeSinceLastCommunication.Reset();
                    _timeSinceLastCommunication.Start();
                    SetCommunicationTimer("ResponseReceived");
                }
            }
        }

        /// <summary>
        /// Does not check _isRunning, so it starts the grace period even while stopped.
        /// </summary>
        public void ChargingStopped()
        {
            lock (_lockThis)
            {
                _timeSinceStopCharging.Reset();
                _timeSinceStopCharging.Start();
            }
        }


        private static readonly ILogger _log = LoggerFactory.CreateLogger();
    }
}
