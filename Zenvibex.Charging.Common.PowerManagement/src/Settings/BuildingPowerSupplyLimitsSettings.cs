/*
 * Per-phase current limits for the building, for the cluster, and for the cluster when Load Guard
 * communication fails, plus the nested Load Guard settings.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class BuildingPowerSupplyLimitsSettings
    {
        public LoadGuardSettings LoadGuard { get; set; } =  new LoadGuardSettings();

        /// <summary>
        /// All nine per-phase limits default to 6, so a fresh instance, like the one the V4
        /// converter writes, has 6 on every phase of every limit.
        /// </summary>
        [RestartRequired]
        public float MaxBuildingCurrentL1 { get; set; } = 6;

        [RestartRequired]
        public float MaxBuildingCurrentL2 { get; set; } = 6;

        [RestartRequired]
        public float MaxBuildingCurrentL3 { get; set; } = 6;

        [RestartRequired]
        public float MaxClusterCurrentL1 { get; set; } = 6;

        [RestartRequired]
        public float MaxClusterCurrentL2 { get; set; } = 6;

        [RestartRequired]
        public float MaxClusterCurrentL3 { get; set; } = 6;

        [RestartRequired]
        public float MaxClusterCurrentWhenLoadGuardCommFailsL1 { get; set; } = 6;

        [RestartRequired]
        public float MaxClusterCurrentWhenLoadGuardCommFailsL2 { get; set; } = 6;

        [RestartRequired]
        public float MaxClusterCurrentWhenLoadGuardCommFailsL3 { get; set; } = 6;
    }
}
