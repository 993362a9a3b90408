/*
 * Supplies an IAuthorizationService: a new AuthorizationService built from the shared providers on
 * each call, or a test instance that stays in use until Reset clears it.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public static class AuthorizationServiceFactory
    {
        public static IAuthorizationService GetService()
        {
            // Because each real call builds a new service, its started-event flag starts cleared.
            if (_testInstance != null) return _testInstance;

            return new AuthorizationService(
                InternalEventQueueAccessProvider.Get(),
                UserIdentificationRepositoryFactory.Create(),
                ChargingAuthorizationRepositoryFactory.Create(),
                DiagnosticEventQueueProvider.GetQueue());
        }

        public static void SetForTest(IAuthorizationService authorizationService)
        {
            _testInstance = authorizationService;
        }

        public static void Reset()
        {
            _testInstance = null;
        }

        private static IAuthorizationService _testInstance = null;
    }
}
