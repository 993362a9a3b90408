using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    /// <summary>
    /// Numbering starts at 1, so zero is not a location.
    /// </summary>
    public enum MeasurementLocationType
    {
        ClusterConsumption = 1,
        BuildingConsumption = 2,
        SolarProduction = 3,
        WindProduction = 4,

        // Names the callers use: the building inlet is where the load guard measures, the
        // outlet the cluster's connectors.
        Inlet = BuildingConsumption,
        Outlet = ClusterConsumption,
        Solar = SolarProduction,
        Wind = WindProduction,
        LoadGuard = BuildingConsumption,
        Connectors = ClusterConsumption,
    }
}
