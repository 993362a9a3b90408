/*
 * Turns the settings' region id into a system TimeZoneInfo, and an unknown id throws
 * TimeZoneNotFoundException.
 */
using System;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.PowerManagement.Common.Time
{
    public static class TimeZoneInfoFactory
    {
        public static TimeZoneInfo Create(TimeSettings timeSettings)
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeSettings.TimeZoneRegion);
        }
    }
}
