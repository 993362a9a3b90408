/*
 * Queries energy consumption between From and To at one measurement location. One response type
 * returns a list of ClusterEnergyConsumption records, the other a single aggregate record.
 */
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetClusterEnergyConsumptionRequest : RequestBase
    {
        public DateTime From;
        public DateTime To;
        /// <summary>
        /// MeasurementLocationType has aliases, so Inlet and LoadGuard send the same value.
        /// </summary>
        public MeasurementLocationType Location;
    }

    public class GetClusterEnergyConsumptionResponse : ResponseBase
    {
        public IList<ClusterEnergyConsumption> Consumptions;
    }

    public class GetAggregateClusterEnergyConsumptionResponse : ResponseBase
    {
        public ClusterEnergyConsumption Consumption;
    }
}
