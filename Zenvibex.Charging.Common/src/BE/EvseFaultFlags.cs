/*
 * EVSE fault bits that combine with bitwise OR, e.g. Overcurrent | LowVoltage is 1 + 8 = 9; None
 * (0) means no bit is set.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    [Flags]
    public enum EvseFaultFlags
    {
        None = 0,
        Overcurrent = 1,
        ChargingFault = 2,
        EnergyMeterFault = 4,
        LowVoltage = 8,
        HardwareFault = 16,
        NoPhases = 32,
        UnknownError = 64,

        // Other names for the members above.
        OverCurrent = Overcurrent,
        MeterMalfunction = EnergyMeterFault,
        EnergyMeterFailure = EnergyMeterFault,
        ConnectorMalfunction = ChargingFault,
        SocketVoltage = LowVoltage
    }


}
