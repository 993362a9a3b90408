using System.Collections.Generic;

namespace Zenvibex.Charging.Common.Settings
{
    /// <summary>
    /// What a SettingsConverter works with: the current settings version, whether converted files
    /// may be written back, the config name that prefixes the files and the upgrade tasks.
    /// </summary>
    public class SettingsConverterConfiguration
    {
        public int LatestVersion { get; }
        public bool ReadOnly { get; }
        public string ConfigName { get; }
        public IReadOnlyList<IConversionTask> ConversionTasks { get; }

        public SettingsConverterConfiguration(int latestVersion, bool readOnly, string configName, List<IConversionTask> conversionTasks)
        {
            LatestVersion = latestVersion;
            ReadOnly = readOnly;
            ConfigName = configName;
            ConversionTasks = conversionTasks;
        }
    }
}
