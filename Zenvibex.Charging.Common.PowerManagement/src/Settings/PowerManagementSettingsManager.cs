/*
 * Loads and stores the root settings as eight groups in one directory through the base manager's
 * Read and Save. ReadSettings reads every group, then checks the time zone and resets it to UTC on
 * disk if it is unknown. It logs any failure there instead of throwing. SaveChanged compares
 * against a fresh read from disk and writes only the groups that differ, while ForceSaveAll writes
 * all eight.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using TimeZoneConverter;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class PowerManagementSettingsManager : SettingsManagerBase, IPowerManagementSettingsManager
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public PowerManagementSettingsManager(SettingsConverter settingsConverter) : base(settingsConverter)
        {
        }

        public PowerManagementSettings ReadSettings(string dir)
        {
            var settings = new PowerManagementSettings
            {
                BuildingPowerSupplyLimits   = Read<BuildingPowerSupplyLimitsSettings>(dir),
                Cluster                     = Read<ClusterSettings>(dir),
                Comm                        = Read<CommSettings>(dir),
                Dal                         = Read<DalSettings>(dir),
                GreenEnergyProduction       = Read<GreenEnergyProductionSettings>(dir),
                Solver                      = Read<SolverSettings>(dir),
                Logging                     = Read<LoggingSettings>(dir),
                Time                        = Read<TimeSettings>(dir),
            };

            // A time-zone problem must not block loading, so any exception is logged and the
            // settings are returned as read.
            try
            {
                UpdateTimeZoneRegion(settings, dir);
            }
            catch (Exception e)
            {  
                _log.Error(e);
            }

            return settings;
        }

        /// <summary>
        /// The comparison baseline comes from ReadSettings, so any UTC reset done there has already
        /// been written before the groups are compared.
        /// </summary>
        public void SaveChanged(PowerManagementSettings settings, string dir)
        {
            // read actual settings from disk
            var oldSettings = ReadSettings(dir);

            // save only changed settings

            if (!Comparer.DeepEquals(settings.BuildingPowerSupplyLimits, oldSettings.BuildingPowerSupplyLimits))
                Save(settings.BuildingPowerSupplyLimits, dir);

            // Each group is compared and saved on its own, so a change in one group leaves the
            // other groups' files untouched.
            if (!Comparer.DeepEquals(settings.Cluster, oldSettings.Cluster))
                Save(settings.Cluster, dir);

            if (!Comparer.DeepEquals(settings.Comm, oldSettings.Comm))
                Save(settings.Comm, dir);

            if (!Comparer.DeepEquals(settings.Dal, oldSettings.Dal))
                Save(settings.Dal, dir);

            if (!Comparer.DeepEquals(settings.GreenEnergyProduction, oldSettings.GreenEnergyProduction))
                Save(settings.GreenEnergyProduction, dir);

            if (!Comparer.DeepEquals(settings.Solver, oldSettings.Solver))
                Save(settings.Solver, dir);

            if (!Comparer.DeepEquals(settings.Logging, oldSettings.Logging))
                Save(settings.Logging, dir);

            if (!Comparer.DeepEquals(settings.Time, oldSettings.Time))
                Save(settings.Time, dir);
        }

        /// <summary>
        /// Writes all eight groups whether or not they changed.
        /// </summary>
        public void ForceSaveAll(PowerManagementSettings settings, string dir )
        {
            Save(settings.BuildingPowerSupplyLimits, dir);
            Save(settings.Cluster, dir);
            Save(settings.Comm, dir);
            Save(settings.Dal, dir);
            Save(settings.GreenEnergyProduction, dir);
            Save(settings.Solver, dir);
            Save(settings.Logging, dir);
            Save(settings.Time, dir);
        }

        /// <summary>
        /// Keeps the region only if TimeZoneConverter can resolve it. Otherwise, for example with a
        /// misspelled region, it sets UTC, writes the Time group at once and logs the change.
        /// </summary>
        private void UpdateTimeZoneRegion(PowerManagementSettings settings, string dir)
        {
            if (TZConvert.TryGetTimeZoneInfo(settings.Time.TimeZoneRegion, out _))
                return;
            settings.Time.TimeZoneRegion = "UTC";
            Save(settings.Time, dir);
            _log.Debug("Updated TimeZoneRegion setting");
        }
    }

}
