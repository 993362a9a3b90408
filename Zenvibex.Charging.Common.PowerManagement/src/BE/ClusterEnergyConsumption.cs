/*
 * A timestamped three-phase energy total, tagged with where it was measured; it has the same
 * fields as ClusterPower.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class ClusterEnergyConsumption
    {
        public DateTime Timestamp;
        public MeasurementLocationType MeasurementLocation;
        public Phase3Total Value;
    }
}
