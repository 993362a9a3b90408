/*
 * Declares storage for ClusterEnergyConsumption records: pruning by a numberLeft count, listing
 * between two timestamps, aggregating one total for a MeasurementLocationType over a time range,
 * and saving.
 */
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public interface IClusterEnergyConsumptionRepository
    {
        void DeleteOldConsumptions(int numberLeft);

        IList<ClusterEnergyConsumption> List(DateTime timestampFrom, DateTime timestampTo);

        ClusterEnergyConsumption AggregateTotalConsumption(
            DateTime timestampFrom, DateTime timestampTo, MeasurementLocationType type);

        void Save(ClusterEnergyConsumption consumption);
    }
}
