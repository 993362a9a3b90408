using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public static class VersionRepositoryFactory
    {
        /// <summary>
        /// Errors are passed to a null reporter; TableExists and Get rethrow them.
        /// </summary>
        public static IVersionRepository Create()
        {
            var nullDiagnosticsReporter = new NullDiagnosticEventReporter();
            return new VersionRepository(DatabaseSettingsProvider.GetSettings(), nullDiagnosticsReporter);
        }
    }
}
