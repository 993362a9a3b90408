/*
 * Records one timestamped energy reading for a connector, with a total and per-phase figures and
 * an optional session link.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    public class EnergyConsumption
    {
        public DateTime Timestamp;
        public float TotalConsumption;
        public float PhaseL1Consumption;
        public float PhaseL2Consumption;
        public float PhaseL3Consumption;
        public long? ChargingSessionId;
        public int ConnectorId;
    }
}
