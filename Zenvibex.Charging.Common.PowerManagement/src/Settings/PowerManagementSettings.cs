/*
 * Root settings object that gathers the eight settings groups. Each property starts with a new
 * default, so a fresh instance is fully populated, and the settings manager reads and saves each
 * group on its own.
 */
namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class PowerManagementSettings
    {
        public DalSettings Dal { get; set; } = new DalSettings();
        public CommSettings Comm { get; set; } = new CommSettings();
        public ClusterSettings Cluster { get; set; } = new ClusterSettings();
        public BuildingPowerSupplyLimitsSettings BuildingPowerSupplyLimits { get; set; } = new BuildingPowerSupplyLimitsSettings();
        public GreenEnergyProductionSettings GreenEnergyProduction { get; set; } = new GreenEnergyProductionSettings();
        public SolverSettings Solver { get; set; } = new SolverSettings();
        public LoggingSettings Logging { get; set; } = new LoggingSettings();
        public TimeSettings Time { get; set; } = new TimeSettings();
    }
}
