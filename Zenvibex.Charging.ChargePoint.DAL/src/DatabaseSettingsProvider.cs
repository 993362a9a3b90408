/*
 * Lazily builds one shared DatabaseSettings value for the charge point database and hands it to
 * every caller. SetForTest replaces that value, and Reset clears it so the next GetSettings builds
 * the default again.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL
{
    public static class DatabaseSettingsProvider
    {
        public static DatabaseSettings GetSettings()
        {
            // The unlocked check skips the lock once a value exists, and the check inside the lock
            // makes sure only one thread builds it.
            if (!_instance.HasValue)
            {
                lock (_lockThis)
                {
                    if (!_instance.HasValue)
                    {
                        _instance = new DatabaseSettings("Zenvibex.Charging.Common.DAL.Schemas.ChargePoint.sql",
                            "state/zenvibex/ChargePoint.db", 11);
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

        private static readonly object _lockThis = new object();

        private static DatabaseSettings? _instance;
    }
}
