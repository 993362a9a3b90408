/*
 * System-level fault bits, each a distinct power of two combined with OR, e.g. PowerLoss |
 * EvseIdle is 4 + 128 = 132; the two aliases add no bits.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    [Flags]
    public enum FaultFlags
    {
        None = 0,
        StartFailed = 1,
        LowVoltage = 2,
        PowerLoss = 4,
        RestartDueToNoCommunicationWithCenter = 8,
        FatalException = 16,
        EnergyMeterSetupFailure = 32,
        Connector0RelaisStuck = 64,
        EvseIdle = 128,
        PowerSupplyError = 256,

        // Other names for the members above.
        StartupFailure = StartFailed,
        EnergyMeter = EnergyMeterSetupFailure
    }
}
