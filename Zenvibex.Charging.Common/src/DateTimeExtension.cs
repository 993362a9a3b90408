using System;

namespace Zenvibex.Charging.Common
{
    public static class DateTimeExtension
    {
        // Rounds an UTC datetime down to the nearest aligned multiple of a period.

        public static DateTime AlignedDown(this DateTime time, TimeSpan period)
        {
            // E.g. 10:07 with a 15 minute period gives 10:00; alignment counts from DateTime ticks
            // zero, so it lines up with midnight for periods that divide a day.
            return time - time.Remainder(period);
        }

        // Rounds an UTC datetime up to the nearest aligned multiple of a period.
        public static DateTime AlignedUp(this DateTime time, TimeSpan period)
        {
            return time + time.Remaining(period);
        }

        // Rounds an UTC datetime up to the nearest aligned time after a period multiple of this point in time.
        // Unlike the result of AlignedUp, the result of AlignNext can never return the UTC datetime itself.
        public static DateTime AlignNext(this DateTime time, TimeSpan period)
        {
            // E.g. 10:15 with 15 minutes gives 10:30, and 10:07 gives 10:15.
            return time - time.Remainder(period) + period;
        }

        // Returns the remainder relative to a period of an UTC datetime.
        public static TimeSpan Remainder(this DateTime time, TimeSpan period)
        {
            // A zero period throws DivideByZeroException.
            return new TimeSpan(time.Ticks % period.Ticks);
        }

        // Returns the length relative to a period of an UTC datetime.
        public static TimeSpan Remaining(this DateTime time, TimeSpan period)
        {
            var remainder = time.Remainder(period);
            // E.g. 10:07 with 15 minutes leaves 8 minutes; exactly on a multiple leaves zero.
            return remainder == TimeSpan.Zero ? TimeSpan.Zero : period - remainder;
        }
    }
}
