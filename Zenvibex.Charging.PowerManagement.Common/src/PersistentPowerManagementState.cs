/*
 * Keeps one cached copy of the persisted power-management state, loaded lazily from a JSON file
 * and rewritten on every save. Callers get clones from Get, change them and hand them back to
 * Save, all under one shared lock that Lock exposes for longer read-modify-write sequences.
 * Temporarily raised logging is driven through this state: IncreaseLogs sets a one-day deadline,
 * applies the level and arms a one-shot timer. The timer's callback, DecreaseLogs, restores the
 * default level and disarms the timer.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.PowerManagement.Common
{
    public class PersistentPowerManagementState
    {
        public PersistentLoggingState Logging = new PersistentLoggingState();

        /// <summary>
        /// Deep copy: the logging part is cloned too, so edits to the copy never reach the cached
        /// instance.
        /// </summary>
        public PersistentPowerManagementState Clone()
        {
            return new PersistentPowerManagementState()
            {
                Logging = Logging.Clone(),
            };
        }
    }

    public static class PersistentPowerManagementStateManager
    {
        private static readonly object _lock = new object();
        private static ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Drops the cache so the next Get reloads from the file.
        /// </summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _instance = null;
            }
        }

        public static object Lock
        {
            get
            {
                return _lock;
            }
        }

        private static PersistentPowerManagementState _instance;

        public static PersistentPowerManagementState Get()
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    // The first call after start or Reset reads the file, and a missing or
                    // unreadable file yields default state.
                    _instance = PersistentPowerManagementStateRepositoryFactory.Create().Get();
                }

                // Returning a clone keeps callers from changing the cache without going through
                // Save.
                return _instance.Clone();
            }
        }
        
        public static void Save(PersistentPowerManagementState instance)
        {
            lock (_lock)
            {
                // The cache is updated before the write, so it holds the new state even if the
                // file write throws.
                _instance = instance;
            
                PersistentPowerManagementStateRepositoryFactory.Create().Save(_instance);
            }
        }

        /// <summary>
        /// A due time and period of -1 create the timer disarmed, and SetTimerToDecreaseLogs arms
        /// it as a one-shot.
        /// </summary>
        private static System.Threading.Timer _increasedLogsTimer = new System.Threading.Timer(DecreaseLogs, null, -1, -1);
        
        public static void IncreaseLogs()
        {
            lock (_lock)
            {
                // The nested Get and Save take the same lock again, which the C# lock allows on
                // the same thread.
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
            lock (_lock)
            {
                var state = Get();
                state.Logging.TemporarilyIncrease = false;
                state.Logging.EndOfTemporarilyIncreasedLogsUtc = DateTime.MinValue;
                LoggerFactory.SetLogLevel(state.Logging.CurrentLevel);

                _increasedLogsTimer.Change(-1, -1);
                
                Save(state);
            }
        }

        public static void SetTimerToDecreaseLogs()
        {
            var logState = Get().Logging;
            
            if (logState.TemporarilyIncrease)
            {
                int milliseconds = 0;
                // A deadline that has already passed gives zero, so the callback runs immediately.
                if (logState.EndOfTemporarilyIncreasedLogsUtc <= DateTime.UtcNow)
                {
                    milliseconds = 0;
                }
                else
                {
                    // One day is 86,400,000 ms, which is within int range.
                    milliseconds = (int) logState.EndOfTemporarilyIncreasedLogsUtc.Subtract(DateTime.UtcNow).TotalMilliseconds;
                }

                _log.Info("Logs will be decreased at " + logState.EndOfTemporarilyIncreasedLogsUtc);
                
                _increasedLogsTimer.Change(milliseconds, -1);
            }
        }
    }

    internal class PersistentPowerManagementStateRepository
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public PersistentPowerManagementState Get()
        {
            // A relative path, resolved against the process working directory.
            var filePath = "state/zenvibex/PMPersistentState.json";
            try
            {
                return JsonHelper.ReadFromFile<PersistentPowerManagementState>(filePath);
            }
            catch (Exception e)
            {
                _log.Warn("Cannot load persistent state: {0}", e.Message);
            }

            return new PersistentPowerManagementState();
        }
        
        public void Save(PersistentPowerManagementState state)
        {
            var filePath = "state/zenvibex/PMPersistentState.json";
            JsonHelper.WriteToFile<PersistentPowerManagementState>(filePath, state);
        }
    }

    internal static class PersistentPowerManagementStateRepositoryFactory
    {
        public static PersistentPowerManagementStateRepository Create()
        {
            return new PersistentPowerManagementStateRepository();
        }
    }
}
