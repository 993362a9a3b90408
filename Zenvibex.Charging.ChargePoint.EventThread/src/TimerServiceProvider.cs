/*
 * Holds the process-wide ITimerService, created lazily through double-checked locking with the
 * internal event queue from its provider. Tests can put in their own instance. Reset stops every
 * timer of the current instance and clears it, so the next GetService builds a new one.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal static class TimerServiceProvider
    {
        private static readonly object _lockThis = new object();
        private static ITimerService? _instance = null;

        public static ITimerService GetService()
        {
            if (_instance == null)
            {
                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        _instance = new TimerService(InternalEventQueueAccessProvider.Get());
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Replaces the instance under the lock. The given service is returned by every later
        /// GetService until Reset is called.
        /// </summary>
        public static void SetForTest(ITimerService authorizationService)
        {
            lock (_lockThis)
            {
                _instance = authorizationService;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                if (_instance != null)
                {
                    try
                    {
                        // The timers are cleared before the instance is dropped, so none of them
                        // can keep ringing into the queue. An already disposed timer is ignored.
                        _instance.RemoveAllTimers();
                    }
                    catch (ObjectDisposedException)
                    {
                        // ignore
                    }

                    _instance = null;
                }
            }
        }
    }
}
