/*
 * Selects the parking sensor type and whether it is enabled, both starting at their type defaults.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class ParkingSensorSettings
    {
        [RestartRequired]
        [EnumRange]
        public ParkingSensorType ParkingSensorType { get; set; }

        [RestartRequired]
        public bool ParkingSensorEnabled { get; set; }
    }
}
