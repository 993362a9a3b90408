/*
 * Partial Algodue meter definition that reports MeterType.Algodue and holds nothing to release, so
 * Dispose does nothing.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal partial class AlgodueEnergyMeter : IEnergyMeter
    {
        public MeterType MeterType => MeterType.Algodue;

        public void Dispose()
        {
        }
    }
}
