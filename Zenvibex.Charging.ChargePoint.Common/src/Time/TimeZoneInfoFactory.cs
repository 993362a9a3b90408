using System;
using TimeZoneConverter;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Common.Time
{
    public static class TimeZoneInfoFactory
    {
        /// <summary>
        /// The time zone the charge point's settings name (an IANA or a Windows id).
        /// </summary>
        public static TimeZoneInfo Create()
        {
            return TZConvert.GetTimeZoneInfo(ChargePointSettingsProvider.Settings.Time.TimeZoneRegion);
        }
    }
}
