/*
 * A set of sampled values taken at one timestamp.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class MeterValue
    {
        public DateTime Timestamp;
        public SampledValue[] SampledValue;
    }
}
