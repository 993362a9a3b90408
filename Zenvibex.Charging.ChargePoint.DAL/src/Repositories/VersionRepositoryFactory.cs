/*
 * Builds a version repository from the shared database settings, reporting database errors through
 * the diagnostic event queue.
 */
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class VersionRepositoryFactory
    {
        public static IVersionRepository Create()
        {
            var queue = DiagnosticEventQueueProvider.GetQueue();
            return new VersionRepository(DatabaseSettingsProvider.GetSettings(), queue);
        }
    }
}
