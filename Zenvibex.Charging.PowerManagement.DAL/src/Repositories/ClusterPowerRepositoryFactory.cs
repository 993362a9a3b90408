/*
 * Creates a cluster power repository on the shared settings from DatabaseSettingsProvider, with a
 * NullDiagnosticEventReporter receiving the errors the repository reports.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public static class ClusterPowerRepositoryFactory
    {
        public static IClusterPowerRepository Create()
        {
            var databaseSettings = DatabaseSettingsProvider.GetSettings();
            var dbErrorReporter = new NullDiagnosticEventReporter();
            return new ClusterPowerRepository(databaseSettings, dbErrorReporter);
        }
    }
}
