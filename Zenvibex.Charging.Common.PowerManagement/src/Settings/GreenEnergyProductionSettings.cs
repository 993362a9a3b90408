/*
 * Holds a Load Guard configuration of its own, a production type and per-phase maximum currents;
 * the currents have no initializer, so they start at 0.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class GreenEnergyProductionSettings
    {
        [RestartRequired]
        public LoadGuardSettings LoadGuard { get; set; } =  new LoadGuardSettings();

        [RestartRequired]
        public GreenEnergyProductionType GreenEnergyProductionType { get; set; }

        [RestartRequired]
        public float MaxCurrentL1 { get; set; }

        [RestartRequired]
        public float MaxCurrentL2 { get; set; }

        [RestartRequired]
        public float MaxCurrentL3 { get; set; }
    }
}
