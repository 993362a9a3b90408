using System;
using System.IO;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Settings.Converters;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    /// <summary>
    /// Process-wide settings cache of the charge point; reads are lazy and the instance is shared
    /// by all callers.
    /// </summary>
    public static class ChargePointSettingsProvider
    {
        private const string SettingsDir = "config/zenvibex";
        private const string SysfsRootPath = "/sys/bus/spi/drivers/iec-cc/";

        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly object _lockThis = new object();
        private static ChargePointSettings _settings;
        private static readonly Lazy<string> _model = new Lazy<string>(ReadModel);
        private static IChargePointSettingsManager _manager = CreateSettingsManager();

        private static IChargePointSettingsManager CreateSettingsManager()
        {
            return new ChargePointSettingsManager(OperationsSettingsConverterFactory.Create());
        }

        public static ChargePointSettings Settings
        {
            get
            {
                // Double-checked locking: the outer check avoids the lock after the first load,
                // and the inner one stops two threads reading the files twice.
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

        /// <summary>
        /// The board's model name (its characters give the fitted options), read once from sysfs;
        /// null where it cannot be read.
        /// </summary>
        public static string Model => _model.Value;

        private static string ReadModel()
        {
            try
            {
                return File.ReadAllText(Directory.EnumerateDirectories(SysfsRootPath, "spi*").First() + "/info/model_name").Trim().Replace("\n", "");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the cached settings without touching disk.
        /// </summary>
        public static void SetTestSettings(ChargePointSettings settings)
        {
            lock (_lockThis)
            {
                _settings = settings;
            }
        }

        /// <summary>
        /// Forces the next Settings read from disk, with a new manager and converter.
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
        /// Always reads from disk and bypasses the cache.
        /// </summary>
        public static ChargePointSettings ReadSettings(string dir = SettingsDir)
        {
            return _manager.ReadSettings(dir, Model);
        }

        public static void Save(ChargePointSettings settings)
        {
            lock (_lockThis)
            {
                // The cache is updated only after the save returns, so a failed save leaves it
                // unchanged.
                _manager.Save(settings, SettingsDir, Model);
                _settings = settings;
            }
        }

        public static void ForceSaveAll(ChargePointSettings settings, string dir = SettingsDir)
        {
            lock (_lockThis)
            {
                _manager.ForceSaveAll(settings, dir);
            }
        }

        /// <summary>
        /// Deletes the section files, so the next read starts from the defaults (operators from
        /// config/zenvibex/Factory).
        /// </summary>
        public static void ResetToFactorySettings()
        {
            lock (_lockThis)
            {
                foreach (var file in Directory.GetFiles(SettingsDir, "Operations_*.json"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Cannot delete `{0}'", file);
                    }
                }

                Reset();
            }
        }
    }
}
