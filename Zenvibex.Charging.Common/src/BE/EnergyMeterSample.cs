/*
 * One timestamped meter reading with per-phase, neutral and total figures; as a struct it is
 * copied on assignment.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    public struct EnergyMeterSample
    {
        public DateTime Timestamp;
        public Phase3Total ActivePower;
        public Phase3Total ConsumedEnergy;
        public Phase3N Current;
        public float CurrentOffered;
        public float Frequency;
        public Phase3Total PowerFactor;
        public Phase3 Voltage;
        public Phase3TotalUL MeterValue;
    }
}
