/*
 * One step of a schedule, starting at the StartPeriod offset. Clone is a memberwise copy, which
 * fully copies its value-typed members.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class ChargingSchedulePeriod
    {
        public TimeSpan StartPeriod { get; set; }
        public decimal Limit { get; set; }
        public int? NumPhases { get; set; }

        public ChargingSchedulePeriod Clone()
        {
            return (ChargingSchedulePeriod)this.MemberwiseClone();
        }
    }
}
