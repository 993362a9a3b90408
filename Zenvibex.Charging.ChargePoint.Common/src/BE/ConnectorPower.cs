/*
 * Pairs a connector id with a Phase3Total power value and the time it was taken.
 */
using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class ConnectorPower
    {
        public int ConnectorId;
        public Phase3Total Power;
        public DateTime Timestamp;
    }
}
