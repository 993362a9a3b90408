using System.IO;
using System.Linq;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.Settings
{
    /// <summary>
    /// Names the settings files and brings an older file up to the latest version by running, in
    /// order of OutputVersion, every task of its type newer than the file.
    /// </summary>
    public class SettingsConverter
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly SettingsConverterConfiguration _configuration;

        public SettingsConverter(SettingsConverterConfiguration configuration)
        {
            _configuration = configuration;
        }

        public int LatestVersion => _configuration.LatestVersion;

        /// <summary>
        /// When set, converted settings are only returned, never written back.
        /// </summary>
        public bool ReadOnly => _configuration.ReadOnly;

        /// <summary>
        /// {ConfigName}_{TypeName}_v{Version}.json in dir.
        /// </summary>
        public string GetFilePath(string dir, string typeName, int version)
        {
            return Path.Combine(dir, $"{_configuration.ConfigName}_{typeName}_v{version}.json");
        }

        /// <summary>
        /// Finds the newest file of the type older than the latest version and returns its content
        /// converted to the latest version, or null when there is no such file. Files are looked
        /// for under the type name and under the names the type's tasks carry.
        /// </summary>
        public string ConvertOldFile(string dir, string typeName)
        {
            var tasks = _configuration.ConversionTasks
                .Where(t => t.SettingsType == typeName || t.SettingsType + "Settings" == typeName)
                .OrderBy(t => t.OutputVersion)
                .ToList();
            var names = new[] { typeName }.Concat(tasks.Select(t => t.SettingsType)).Distinct().ToList();

            for (var version = LatestVersion - 1; version > 0; version--)
            {
                foreach (var name in names)
                {
                    var path = GetFilePath(dir, name, version);
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    _log.Info("Converting {0} from version {1} to {2}", path, version, LatestVersion);
                    var text = SafeFileStream.ReadAllText(path);
                    foreach (var task in tasks.Where(t => t.OutputVersion > version))
                    {
                        text = task.Convert(text);
                    }
                    return text;
                }
            }

            return null;
        }
    }
}
