/*
 * Describes a fixed energy price rule: consumed and produced prices applied within a month-day
 * range, a weekday range and a time-of-day window, with a title and a priority.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class FixedEnergyTariff
    {
        public long FixedEnergyTariffId;
        /// <summary>
        /// Both dates default to the first of January.
        /// </summary>
        public MonthDay DateFrom = new MonthDay(1, 1);
        public MonthDay DateTo = new MonthDay(1, 1);
        public string Title;
        public int Priority;
        public float ConsumedEnergyPrice;
        public float ProducedEnergyPrice;
        public DayOfWeek WeekDayFrom;
        public DayOfWeek WeekDayTo;
        public TimeSpan DayTimeFrom;
        public TimeSpan DayTimeTo;
    }
}
