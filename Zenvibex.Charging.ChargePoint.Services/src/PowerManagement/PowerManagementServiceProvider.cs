/*
 * Lazily builds one shared power-management service, wiring the logic to the internal event queue
 * and to authorization and session repositories from their factories. SetForTest replaces the
 * shared instance. Reset clears it, so the next GetService call builds a fresh one.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common.PowerManagement;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    public static class PowerManagementServiceProvider
    {
        /// <summary>
        /// Guards every read and write of _instance, so concurrent first calls build only one
        /// service.
        /// </summary>
        private static readonly object _lockThis = new object();

        private static IPowerManagementService _instance;

        public static IPowerManagementService GetService()
        {
            lock (_lockThis)
            {
                if (_instance == null)
                {
                    IInternalEventQueueAccess eventQueue = InternalEventQueueAccessProvider.Get();
                    IChargingAuthorizationRepository chargingAuthorizationRepository = ChargingAuthorizationRepositoryFactory.Create();
                    IChargingSessionRepository chargingSessionRepository = ChargingSessionRepositoryFactory.Create();
                    PowerManagementServiceLogic serviceLogic = new PowerManagementServiceLogic(chargingAuthorizationRepository, chargingSessionRepository, eventQueue);
                    // The logic is wrapped rather than returned, so callers see only
                    // IPowerManagementService.
                    _instance = new PowerManagementService(serviceLogic);
                }

                return _instance;
            }
        }

        public static void SetForTest(IPowerManagementService instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
