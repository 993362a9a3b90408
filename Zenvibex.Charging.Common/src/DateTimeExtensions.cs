/*
 * Rounds a time down to a multiple of a span, counting ticks from DateTime zero; MinValue and
 * MaxValue pass through unchanged.
 */
using System;

namespace Zenvibex.Charging.Common
{
    public static class DateTimeExtensions
    {
        public static DateTime Truncate(this DateTime dateTime, TimeSpan timeSpan)
        {
            if (timeSpan == TimeSpan.Zero)
            {
                return dateTime;
            }

            if (dateTime == DateTime.MinValue
                || dateTime == DateTime.MaxValue)
            {
                return dateTime;
            }

            // Example: 12:34:56.789 with a one-second span drops 789 ms, giving 12:34:56.
            return dateTime.AddTicks(-(dateTime.Ticks % timeSpan.Ticks));
        }

        public static DateTime TruncateToMS(this DateTime dateTime)
        {
            return dateTime.Truncate(TimeSpan.FromMilliseconds(1));
        }
    }
}
