using System;
using System.IO;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.Settings
{
    /// <summary>
    /// Reads and writes one JSON file per settings section, named
    /// {ConfigName}_{TypeName}_v{LatestVersion}.json. A section found only in an older version is
    /// converted and, unless the converter is read-only, written as the latest version.
    /// </summary>
    public abstract class SettingsManagerBase
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly SettingsConverter _settingsConverter;

        protected SettingsManagerBase(SettingsConverter settingsConverter)
        {
            _settingsConverter = settingsConverter;
        }

        protected T Read<T>(string dir)
        {
            return Read(dir, Activator.CreateInstance<T>);
        }

        /// <summary>
        /// Returns the section from its file, or the default when there is no file or it cannot
        /// be read.
        /// </summary>
        protected T Read<T>(string dir, Func<T> createDefault)
        {
            var typeName = typeof(T).Name;
            var path = _settingsConverter.GetFilePath(dir, typeName, _settingsConverter.LatestVersion);
            try
            {
                if (File.Exists(path))
                {
                    return JsonHelper.Deserialize<T>(SafeFileStream.ReadAllText(path)) ?? createDefault();
                }

                var converted = _settingsConverter.ConvertOldFile(dir, typeName);
                if (converted != null)
                {
                    var settings = JsonHelper.Deserialize<T>(converted) ?? createDefault();
                    if (!_settingsConverter.ReadOnly)
                    {
                        Save(settings, dir);
                    }
                    return settings;
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Cannot read {0} settings from {1}, using defaults", typeName, dir);
            }

            return createDefault();
        }

        protected void Save<T>(T settings, string dir)
        {
            JsonHelper.WriteToFile(_settingsConverter.GetFilePath(dir, typeof(T).Name, _settingsConverter.LatestVersion), settings);
        }
    }
}
