/*
 * Lazily creates one shared DatabaseSettings value that every repository factory uses, and guards
 * its creation with a lock. Tests can replace the value with SetForTest, and Reset clears it so
 * the next GetSettings call builds the default again.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.PowerManagement.DAL
{
    /// <summary>
    /// The class that contains the database settings
    /// </summary>
    public static class DatabaseSettingsProvider
    {
        private static readonly object _lockThis = new object();

        private static DatabaseSettings? _instance;
        public static DatabaseSettings GetSettings()
        {
            if (!_instance.HasValue)
            {
                lock (_lockThis)
                {
                    // Checked again inside the lock so that two threads which both saw no value
                    // still create it only once.
                    if (!_instance.HasValue)
                    {
                        _instance = new DatabaseSettings("Zenvibex.Charging.Common.DAL.Schemas.PowerManagement.sql", "state/zenvibex/PowerManagement.db", 2);
                    }
                }
            }
            return _instance.Value;
        }

        public static void SetForTest(DatabaseSettings settings)
        {
            lock (_lockThis)
            {
                _instance = settings;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
