/*
 * Rcd flags: RcdInstalled and RcdEnablesEmergencyShutdown default to true, while both
 * autoreclosure flags default to false.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class RcdSettings
    {
        [Readonly]
        public bool RcdInstalled { get; set; } = true;

        [RestartRequired]
        public bool RcdAutoreclosureInstalled { get; set; }

        [RestartRequired]
        public bool RcdEnablesAutoreclosure { get; set; }

        [RestartRequired]
        public bool RcdEnablesEmergencyShutdown { get; set; } = true;
    }

}
