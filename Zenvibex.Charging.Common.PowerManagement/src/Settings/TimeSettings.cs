/*
 * Holds the time zone region name, UTC by default; the settings manager resets unknown regions to
 * UTC.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class TimeSettings
    {
        [RestartRequired]
        public string TimeZoneRegion { get; set; } = "UTC";
    }
}
