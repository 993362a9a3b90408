/*
 * Manages numbered timers whose rings become TimerRingInternalEvent items on the internal event
 * queue. AddTimer registers a TimerAdapter under a new id. TimerRing runs on a thread pool thread,
 * enqueues the event and removes one-shot timers. RemoveTimer and RemoveAllTimers stop and dispose
 * adapters. The _lockTimers lock guards the dictionary and the id counter on every path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal class TimerService : ITimerService
    {
        private readonly ILogger _log;
        private readonly IInternalEventQueueAccess _internalEventQueueAccess;
        /// <summary>
        /// Ids start at 0, so the first timer gets id 1.
        /// </summary>
        private int _lastTimerId = 0;
        /// <summary>
        /// The static counter and its lock are shared by all instances and give each TimerService a
        /// numbered logger name, for example "TimerService 2" for the second one created.
        /// </summary>
        private static object _lockTimerServiceId = new object();
        private static int _timerServiceId = 0;

        private Dictionary<int, TimerAdapter> _timers = new Dictionary<int, TimerAdapter>();

        private object _lockTimers = new object();

        public TimerService(IInternalEventQueueAccess internalEventQueueAccess)
        {
            lock (_lockTimerServiceId)
            {
                _timerServiceId++;
                _log = LoggerFactory.CreateLogger($"{GetType().Name} {_timerServiceId}");
            }

            _internalEventQueueAccess = internalEventQueueAccess;
        }

        public int AddTimer(TimerSpecification timerSpec)
        {
            lock (_lockTimers)
            {
                // A counter holding -1 restarts at 1. Otherwise the id is one more than the last
                // issued.
                _lastTimerId = _lastTimerId == -1 ? 1 : _lastTimerId + 1;
                // The adapter is created inside the lock. A timer that fires at once blocks in
                // TimerRing on this same lock until the id is in the dictionary. Add throws if the
                // id is already present.
                _timers.Add(_lastTimerId, new TimerAdapter(_lastTimerId, timerSpec, TimerRing));

                _log.Debug($"Added timer {timerSpec.Type} with id {_lastTimerId}");

                return _lastTimerId;
            }
        }

        /// <summary>
        /// An unknown id is a no-op. Stopping before disposing prevents further rings, and a ring
        /// already waiting on the lock finds the id gone and only logs a warning.
        /// </summary>
        public void RemoveTimer(int timerId)
        {
            lock (_lockTimers)
            {
                if (_timers.TryGetValue(timerId, out TimerAdapter timerAdapter))
                {
                    timerAdapter.Stop();
                    _timers.Remove(timerId);
                    timerAdapter.Dispose();

                    _log.Debug("Removed timer. timerId=" + timerId);
                }
            }
        }

        public void RemoveAllTimers()
        {
            lock (_lockTimers)
            {
                _log.Debug($"{nameof(RemoveAllTimers)} called");

                // Disposal errors are swallowed per adapter so every remaining timer is still
                // stopped, and the dictionary is emptied afterwards.
                foreach (KeyValuePair<int, TimerAdapter> timerListItem in _timers)
                {
                    try
                    {
                        TimerAdapter timerAdapter = timerListItem.Value;
                        timerAdapter.Stop();
                        timerAdapter.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        // ignore
                    }
                }

                _timers.Clear();
            }
        }

        /// <summary>
        /// Catches everything, because an unhandled exception in a System.Threading.Timer callback
        /// would end the process.
        /// </summary>
        public void TimerRing(object? timerIdObj)
        {
            try
            {
                _log.Debug("TimerRing timerId=" + timerIdObj);

                lock (_lockTimers)
                {
                    // The state object is the id passed to the adapter's timer.
                    int timerId = (int) timerIdObj!;
                    if (_timers.TryGetValue(timerId, out TimerAdapter timerItem))
                    {
                        if (_internalEventQueueAccess == null)
                        {
                            _log.Error("TimerRing: internalEventQueueAccess was null. Timer: {0}",
                                JsonHelper.Serialize(timerItem));
                        }
                        else
                        {
                            _internalEventQueueAccess.Enqueue(
                                new TimerRingInternalEvent(timerId, timerItem.Specification));
                        }

                        if (timerItem.Specification.RemoveTimerAfterRing)
                        {
                            // RemoveTimer takes _lockTimers again on the same thread. Monitor
                            // locks are reentrant, so this does not deadlock.
                            RemoveTimer(timerId);
                        }
                    }
                    else
                    {
                        _log.Warn("TimerRing: Could not retrieve timer with id " + timerIdObj);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Exception while executing TimerRing timerIdObj=" + timerIdObj);
            }
        }
    }
}
