/*
 * One scheduler entry; Time is compared against UTC now, and the retry fields matter only for
 * firmware downloads.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public class ScheduledTask
    {
        public int RetriesLeft = 3;
        public TimeSpan RetryInterval = TimeSpan.FromSeconds(120);
        public DateTime Time;
        public ScheduledTaskType Type;
        public string Location;
    }
}
