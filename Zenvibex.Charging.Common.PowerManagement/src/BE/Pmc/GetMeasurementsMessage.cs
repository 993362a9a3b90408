/*
 * Requests present measurements: per-phase current and power for the building and for the cluster,
 * as four response fields.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetMeasurementsRequest : RequestBase
    {
    }

    public class GetMeasurementsResponse : ResponseBase
    {
        public Phase3 BuildingCurrent;
        public Phase3Total BuildingPower;
        public Phase3 ClusterCurrent;
        public Phase3Total ClusterPower;
    }
}
