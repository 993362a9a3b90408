using System;

namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Powers of two so faults combine, e.g. Overcurrent | LowVoltage = 9.
    /// </summary>
    [Flags]
    public enum EvseFaultFlags
    {
        None = 0,
        Overcurrent = 1,
        ChargingFault = 2,
        EnergyMeterFault = 4,
        LowVoltage = 8,
    }


}
