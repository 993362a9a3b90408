using System;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// Reads a count as a span, e.g. 2.Seconds() or 5.Minutes().
    /// </summary>
    public static class IntExtension
    {
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);

        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);
    }
}
