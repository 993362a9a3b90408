/*
 * Tracks one 30-second phase that starts when current is first detected. CurrentDetected moves
 * HasNotRunYet to Running and registers a one-shot timer, and HasInitialChargingFinished scans
 * each event batch for that timer's ring, moving to Completed and returning true once. Reset
 * returns to HasNotRunYet and forgets the expected timer id, so the next CurrentDetected can start
 * a fresh phase. A ring that arrives while the state is not Running is never matched.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal enum InitialChargingState
    {
        HasNotRunYet,
        Running,
        Completed,
    }

    internal class InitialChargingTracker : IInitialChargingTracker
    {
        private readonly ILogger _log;
        private readonly ITimerService _timerService;
        private InitialChargingState _state;
        /// <summary>
        /// 30000 ms, i.e. 30 seconds, becomes the DueTime of the timer that CurrentDetected
        /// registers.
        /// </summary>
        private const int InitialChargingMs = 30000;
        private int _expectedTimerId = NoTimer;
        /// <summary>
        /// -1 marks that no ring is expected; CheckTimer sets the id back to it on a match, so the
        /// same id is not counted twice.
        /// </summary>
        private const int NoTimer = -1;

        public InitialChargingTracker(int connectorProtocolId, ITimerService timerService)
        {
            _timerService = timerService;
            _log = LoggerFactory.CreateLogger("InitialChargingTracker conn" + connectorProtocolId);
        }

        public void Reset()
        {
            _expectedTimerId = NoTimer;
            State = InitialChargingState.HasNotRunYet;
        }

        /// <summary>
        /// The setter logs only real transitions; assigning the current value does nothing.
        /// </summary>
        private InitialChargingState State
        {
            get => _state;
            set
            {
                if (value != _state)
                {
                    _log.Info("State changed from {0} to {1}", _state, value);
                    _state = value;
                }
            }
        }

        public void CurrentDetected()
        {
            // Only the first detection starts the timer. Calls while Running or Completed do
            // nothing, so repeated current reports don't restart the 30 seconds.
            if (State == InitialChargingState.HasNotRunYet)
            {
                _log.Info("Initial charging timer has started");
                State = InitialChargingState.Running;
                _expectedTimerId = _timerService.AddTimer(new TimerSpecification
                {
                    Description = "Initial charging timeout",
                    Type = TimerType.InitialCharging,
                    DueTime = TimeSpan.FromMilliseconds(InitialChargingMs),
                    RemoveTimerAfterRing = true,
                    IsAligned = false
                });
            }
        }

        public bool HasInitialChargingFinished(List<InternalEvent> events)
        {
            // Returns false without scanning unless Running, so a ring before any current, or
            // after completion, never counts.
            if (State != InitialChargingState.Running)
            {
                return false;
            }

            foreach (var eventData in events)
            {
                try
                {
                    if ((eventData as TimerRingInternalEvent) is TimerRingInternalEvent timerRing)
                    {
                        if (CheckTimer(timerRing.TimerId))
                        {
                            // Returns at the first matching ring and leaves later events in the
                            // batch unscanned, so true is reported only for the batch that holds
                            // the expected ring.
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception from one event is logged, and the scan goes on with the next
                    // event.
                    _log.Error(e, "Exception while processing event {0}", JsonHelper.Serialize(eventData));
                }
            }

            return false;
        }

        private bool CheckTimer(int timerId)
        {
            // Example: AddTimer returned 7. A ring with id 7 resets the id to -1, moves Running to
            // Completed and returns true; a ring with id 8 returns false.
            if(timerId == _expectedTimerId)
            {
                _expectedTimerId = NoTimer;
                if (State == InitialChargingState.Running)
                {
                    State = InitialChargingState.Completed;
                    _log.Info("Initial charging complete");
                }

                return true;
            }

            return false;
        }

        public bool IsInitialChargingRunning => State == InitialChargingState.Running;
    }
}
