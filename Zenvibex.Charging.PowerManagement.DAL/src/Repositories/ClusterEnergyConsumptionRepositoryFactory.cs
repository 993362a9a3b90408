/*
 * Creates an energy-consumption repository on the shared settings from DatabaseSettingsProvider,
 * with a NullDiagnosticEventReporter receiving the errors the repository reports.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public static class ClusterEnergyConsumptionRepositoryFactory
    {
        public static IClusterEnergyConsumptionRepository Create()
        {
            var databaseSettings = DatabaseSettingsProvider.GetSettings();
            var dbErrorReporter = new NullDiagnosticEventReporter();
            return new ClusterEnergyConsumptionRepository(databaseSettings, dbErrorReporter);
        }
    }
}
