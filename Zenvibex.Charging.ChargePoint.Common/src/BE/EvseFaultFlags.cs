/*
 * Bit flags for EVSE faults; values combine with bitwise OR.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    [Flags]
    public  enum EvseFaultFlags: int
    {
        None = 0,
        ChargingFault = 1 << 1,
        EnergyMeterFault = 1 << 2
    }
}
