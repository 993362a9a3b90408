/*
 * Builds a new charging session repository on each call, from the current database settings and
 * the diagnostic event queue.
 */
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class ChargingSessionRepositoryFactory
    {
        public static IChargingSessionRepository Create()
        {
            var queue = DiagnosticEventQueueProvider.GetQueue();
            return new ChargingSessionRepository(DatabaseSettingsProvider.GetSettings(), queue);
        }
    }
}
