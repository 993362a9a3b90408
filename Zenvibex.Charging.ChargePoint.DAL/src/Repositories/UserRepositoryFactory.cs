/*
 * Builds a user repository from the shared database settings, reporting database errors through
 * the diagnostic event queue.
 */
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class UserRepositoryFactory
    {
        public static IUserRepository Create()
        {
            var queue = DiagnosticEventQueueProvider.GetQueue();
            return new UserRepository(DatabaseSettingsProvider.GetSettings(), queue);
        }
    }
}
