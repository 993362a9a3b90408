/*
 * Lazily creates one shared SessionSyncService wired to the communicator and both repositories,
 * using double-checked locking so concurrent first calls build it only once. SetForTest swaps in
 * another instance and Reset clears it, so the next GetService call builds a fresh one.
 */
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal static class SessionSyncServiceProvider
    {
        private static readonly object _lockThis = new object();

        private static ISessionSyncService _instance;

        public static ISessionSyncService GetService()
        {
            // The unlocked check skips the lock once an instance exists; the second check inside
            // covers a thread that waited while another built it.
            if (_instance == null)
            {
                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        var pmCommmunicator = PMCommunicatorProvider.GetInstance();
                        var chargingAuthorizationRepository = ChargingAuthorizationRepositoryFactory.Create();
                        var chargingSessionRepository = ChargingSessionRepositoryFactory.Create();

                        _instance = new SessionSyncService(
                                    pmCommmunicator,
                                    chargingAuthorizationRepository,
                                    chargingSessionRepository);
                    }
                }
            }

            return _instance;
        }

        public static void SetForTest(ISessionSyncService sessionSyncService)
        {
            lock (_lockThis)
            {
                _instance = sessionSyncService;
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
