/*
 * Builds a user-vehicle repository from the shared database settings, reporting database errors
 * through the diagnostic event queue.
 */
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class UserVehicleRepositoryFactory
    {
        public static IUserVehicleRepository Create()
        {
            var queue = DiagnosticEventQueueProvider.GetQueue();
            return new UserVehicleRepository(DatabaseSettingsProvider.GetSettings(), queue);
        }
    }
}
