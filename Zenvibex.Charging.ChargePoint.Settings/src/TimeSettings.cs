/*
 * Holds the time zone region name, defaulting to "UTC".
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class TimeSettings
    {
        [RestartRequired]
        public string TimeZoneRegion { get; set; } = "UTC";
    }
}
