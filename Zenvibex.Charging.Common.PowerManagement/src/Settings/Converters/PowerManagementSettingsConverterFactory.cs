/*
 * Builds the settings converter for the "PowerManagement" configuration from a fixed list of
 * per-section conversion tasks, with version 7 as the latest and read-only turned off.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings.Converters
{
    public static class PowerManagementSettingsConverterFactory
    {
        /// <summary>
        /// Each call builds a new converter with new task instances, so no converter or task object
        /// is shared between calls.
        /// </summary>
        public static SettingsConverter Create()
        {
            // Building power supply limits and green energy production each get both a V4 and a V6
            // task; the other four sections listed get only V4.
            List<IConversionTask> tasks = new List<IConversionTask>
            {
                new BuildingPowerSupplyLimitsSettingsConverterV4(),
                new BuildingPowerSupplyLimitsSettingsConverterV6(),
                new ClusterSettingsConverterV4(),
                new CommSettingsConverterV4(),
                new DalSettingsConverterV4(),
                new GreenEnergyProductionSettingsConverterV4(),
                new GreenEnergyProductionSettingsConverterV6(),
                new LoadGuardSettingsConverterV4()
            };

            // The latest version is 7, though the newest task here writes version 6.
            SettingsConverterConfiguration config = new SettingsConverterConfiguration(latestVersion: 7, readOnly: false, configName: "PowerManagement", conversionTasks: tasks);
            return new SettingsConverter(config);
        }
    }
}
