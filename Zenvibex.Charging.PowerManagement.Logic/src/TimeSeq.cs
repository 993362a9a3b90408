/*
 * Maps times onto hourly slots of a week, numbered 0 to 167 from Sunday midnight, and converts
 * durations and slot numbers to slot counts and times.
 */
using System;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    public static class TimeSeq
    {
        public static readonly TimeSpan SampleInterval = new TimeSpan(0, 0, SampleSeconds);

        public const int SampleSeconds = 3600;

        public const int SamplesPerDay = 24;

        public const int SamplesPerWeek = 24 * 7;

        public const int FutureSamples = 24;

        public static int ToSample(DateTime time)
        {
            var dayOfWeek = time.DayOfWeek;
            // The cast applies before the integer division, so partial hours are dropped and the
            // result is 0 to 23.
            var second = (int) time.TimeOfDay.TotalSeconds / SampleSeconds;
            // Sunday is 0 in DayOfWeek, so Tuesday 05:30 gives 2 * 24 + 5 = 53.
            return (int) dayOfWeek * SamplesPerDay + second;
        }

        public static int DeltaSamples(TimeSpan duration)
        {
            // The division truncates toward zero, so 5399 seconds gives 1 and -5399 gives -1.
            return (int) duration.TotalSeconds / SampleSeconds;
        }

        public static DateTime FromSample(DateTime beginOfWeek, int sample)
        {
            return beginOfWeek.AddSeconds(sample * SampleSeconds);
        }
    }
}
