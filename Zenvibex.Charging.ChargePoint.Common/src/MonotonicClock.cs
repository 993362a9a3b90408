/*
 * Process-wide elapsed time from a Stopwatch started when the class is first used. Unlike
 * wall-clock time, it does not jump when the system clock changes.
 */
using System;
using System.Diagnostics;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class MonotonicClock
    {
        private static readonly Stopwatch _stopwatch;

        static MonotonicClock()
        {
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
        }

        public static TimeSpan Elapsed => _stopwatch.Elapsed;

        public static long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;

        /// <summary>
        /// These are Stopwatch ticks at Stopwatch.Frequency per second, not TimeSpan ticks.
        /// </summary>
        public static long ElapsedTicks => _stopwatch.ElapsedTicks;
    }
}
