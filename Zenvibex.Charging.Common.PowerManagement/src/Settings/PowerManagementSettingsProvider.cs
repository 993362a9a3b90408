/*
 * A process-wide static access point to the settings. The first Settings read loads them from the
 * default directory under a lock and caches them; later reads return the cache. Save writes the
 * changed groups and then replaces the cache. SetTestSettings injects a cache directly, and Reset
 * clears the cache and builds a new manager so the next read reloads from disk.
 */
using Zenvibex.Charging.Common.PowerManagement.Settings.Converters;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public static class PowerManagementSettingsProvider
    {
        private static readonly object _lockThis = new object();
        private static PowerManagementSettings _settings;
        /// <summary>
        /// Built once when the type initializes; Reset replaces it.
        /// </summary>
        private static IPowerManagementSettingsManager _manager = CreateSettingsManager();

        private static IPowerManagementSettingsManager CreateSettingsManager()
        {
            return new PowerManagementSettingsManager(PowerManagementSettingsConverterFactory.Create());
        }

        public static PowerManagementSettings Settings
        {
            get
            {
                // Double-checked: the outer test skips the lock once the settings are loaded, and
                // the inner test keeps two threads that both saw null from loading twice.
                if (_settings == null)
                {
                    lock (_lockThis)
                    {
                        if (_settings == null)
                            _settings = ReadSettings();
                    }
                }

                return _settings;
            }
        }

        public static void SetTestSettings(PowerManagementSettings settings)
        {
            lock (_lockThis)
            {
                _settings = settings;
            }
        }

        /// <summary>
        /// Use in tests to force reload of settings. 
        /// Usually used in test NUnit SetUp method to force reading of the test settings from disk.
        /// It also resets settings manager converter (to ensure recent test settings)
        /// </summary>
        public static void Reset()
        {
            lock (_lockThis)
            {
                _settings = null;
                _manager = CreateSettingsManager();
            }
        }

        /// <summary>
        /// Bypasses both the cache and the lock, reading from disk on every call without updating
        /// the cache.
        /// </summary>
        public static PowerManagementSettings ReadSettings(string dir = "config/zenvibex")
        {
            return _manager.ReadSettings(dir);
        }

        public static void Save(PowerManagementSettings settings)
        {
            lock (_lockThis)
            {
                // Compares against disk and then updates the cache, all under the lock, so a lazy
                // load waiting on the lock cannot interleave with it.
                _manager.SaveChanged(settings, "config/zenvibex");
                _settings = settings;
            }
        }
        public static void ForceSaveAll(PowerManagementSettings settings, string dir = "config/zenvibex")
        {
            lock (_lockThis)
            {
                // Unlike Save, this leaves the cached settings unchanged.
                _manager.ForceSaveAll(settings, dir);
            }
        }
    }
}
