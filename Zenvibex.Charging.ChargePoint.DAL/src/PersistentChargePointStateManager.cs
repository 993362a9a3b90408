/*
 * Keeps one cached copy of the persistent charge point state, loaded from the repository on the
 * first Get and replaced on each Save. All of this runs under the public Lock, so callers can
 * group several calls. Get hands out clones, so edits only take effect once passed to Save.
 * Temporarily raised logging lasts one day: IncreaseLogs records the end time and arms a timer,
 * and its callback DecreaseLogs clears the flag and disarms the timer.
 */
using System;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.DAL
{
    public static class PersistentChargePointStateManager
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Created disarmed; only SetTimerToDecreaseLogs arms it, and each arming fires once.
        /// </summary>
        private static readonly Timer _increasedLogsTimer = new Timer(DecreaseLogs, null, Timeout.Infinite, Timeout.Infinite);

        public static object Lock { get; } = new object();

        private static PersistentChargePointState? _instance;

        public static void Reset()
        {
            lock (Lock)
            {
                _instance = null;
            }
        }

        public static PersistentChargePointState Get()
        {
            lock (Lock)
            {
                if (_instance == null)
                {
                    _instance = PersistentChargePointStateRepositoryFactory.Create().Get();
                }

                return _instance.Clone();
            }
        }

        public static void Save(PersistentChargePointState instance)
        {
            lock (Lock)
            {
                // Stores the caller's object itself as the cache, while Get still returns clones
                // of it.
                _instance = instance;
                PersistentChargePointStateRepositoryFactory.Create().Save(_instance);
            }
        }

        public static void IncreaseLogs()
        {
            lock (Lock)
            {
                // Get and Save take Lock again; Monitor locks are reentrant on the same thread, so
                // this does not deadlock.
                var state = Get();
                state.Logging.TemporarilyIncrease = true;
                state.Logging.EndOfTemporarilyIncreasedLogsUtc = DateTime.UtcNow.AddDays(1);

                LoggerFactory.SetLogLevel(state.Logging.CurrentLevel);

                Save(state);
                SetTimerToDecreaseLogs();
            }
        }

        public static void DecreaseLogs(object notUsed)
        {
            lock (Lock)
            {
                var state = Get();
                state.Logging.TemporarilyIncrease = false;
                state.Logging.EndOfTemporarilyIncreasedLogsUtc = default(DateTime);

                LoggerFactory.SetLogLevel(state.Logging.CurrentLevel);

                _increasedLogsTimer.Change(Timeout.Infinite, Timeout.Infinite);
                Save(state);
            }
        }

        public static void SetTimerToDecreaseLogs()
        {
            var logg = Get().Logging;
            if (logg.TemporarilyIncrease)
            {
                int dueTimeMilliseconds;
                if (logg.EndOfTemporarilyIncreasedLogsUtc <= DateTime.UtcNow)
                {
                    dueTimeMilliseconds = 0;
                }
                else
                {
                    // Example: an end one day ahead gives about 86,400,000 ms, which fits in an
                    // int. An end already past takes the branch above and gives 0, so the timer
                    // fires at once.
                    dueTimeMilliseconds = (int)logg.EndOfTemporarilyIncreasedLogsUtc.Subtract(DateTime.UtcNow).TotalMilliseconds;
                }

                _log.Info($"Logs will be decreased at {logg.EndOfTemporarilyIncreasedLogsUtc}");

                _increasedLogsTimer.Change(dueTimeMilliseconds, Timeout.Infinite);
            }
        }
    }
}
