/*
 * Holds a profile's start, duration, rate unit, minimum rate and limit periods. StartOfCharging
 * anchors recurring profiles that lack StartSchedule. Clone copies the scalar members and builds a
 * new list of cloned periods, so it needs ChargingSchedulePeriod to be non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class ChargingSchedule
    {
        public TimeSpan? Duration { get; set; }
        public DateTime? StartSchedule { get; set; }
        public ChargingRateUnitType ChargingRateUnit { get; set; }
        public List<ChargingSchedulePeriod> ChargingSchedulePeriod { get; set; } = default!;

        public decimal? MinChargingRate { get; set; }
        public DateTime StartOfCharging { get; set; }

        public ChargingSchedule Clone()
        {
            ChargingSchedule clone = (ChargingSchedule)MemberwiseClone();
            clone.ChargingSchedulePeriod = this.ChargingSchedulePeriod.Select(csp => csp.Clone()).ToList();
            return clone;
        }
    }
}
