/*
 * Timing and capacity settings: cleanup and history-save intervals, energy-consumption and power
 * intervals, and caps on stored charging sessions, power samples and energy consumptions.
 */
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.Settings;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class DalSettings
    {
        /// <summary>
        /// TimeSpan(17, 13, 7) is 17 hours 13 minutes 7 seconds; the history interval below is 20
        /// minutes 37 seconds.
        /// </summary>
        [RestartRequired]
        public TimeSpan CleanupInterval { get; set; } = new TimeSpan(17, 13, 7);

        [RestartRequired]
        public TimeSpan HistorySaveInterval { get; set; } = new TimeSpan(0, 20, 37);

        [RestartRequired]
        public TimeSpan EnergyConsumptionInterval { get; set; } = TimeSpan.FromMinutes(15);

        [RestartRequired]
        public TimeSpan PowerInterval { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// All three caps default to 10000.
        /// </summary>
        [RestartRequired]
        public int MaxClusterChargingSessions { get; set; } = 10000;

        [RestartRequired]
        public int MaxClusterPowerSamples { get; set; } = 10000;

        [RestartRequired]
        public int MaxClusterEnergyConsumptions { get; set; } = 10000;
    }
}
