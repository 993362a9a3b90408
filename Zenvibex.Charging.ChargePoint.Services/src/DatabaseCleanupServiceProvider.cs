/*
 * Hands out one shared database cleanup service, built on first request from the repository
 * factories for authorizations, reservations, sessions, energy consumption and events. GetService
 * checks without the lock first and only locks to build, so later calls skip the lock. SetForTest
 * swaps in a replacement and Reset clears the instance, so the next GetService builds a fresh one.
 */
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// This class is responsible for cleaning up the tables of the DB (ChargingAuthorization, ChargingReservation, ChargingSession, EnergyConsumption and Event),
    /// deleting older entries.
    /// </summary>
    public static class DatabaseCleanupServiceProvider
    {
        private static readonly object _lockThis = new();
        private static IDatabaseCleanupService? _instance;

        /// <summary>
        /// Returns the DatabaseCleanupService instance
        /// </summary>
        public static IDatabaseCleanupService GetService()
        {
            // Double-checked: the outer test avoids the lock once the instance exists, and the
            // inner test stops a second thread that waited on the lock from building another one.
            if (_instance is null)
            {
                lock (_lockThis)
                {
                    if (_instance is null)
                    {
                        // Each repository comes from its own factory here, once per built service.
                        IChargingAuthorizationRepository chargingAuthorizationRepository = ChargingAuthorizationRepositoryFactory.Create();
                        IChargingReservationRepository chargingReservationRepository = ChargingReservationRepositoryFactory.Create();
                        IChargingSessionRepository chargingSessionRepository = ChargingSessionRepositoryFactory.Create();
                        IEnergyConsumptionRepository energyConsumptionRepository = EnergyConsumptionRepositoryFactory.Create();
                        IEventRepository eventRepository = EventRepositoryFactory.Create();

                        // The service is returned unstarted, so its timer does not run until a
                        // caller calls Start.
                        _instance = new DatabaseCleanupService(
                            chargingAuthorizationRepository,
                            chargingReservationRepository,
                            chargingSessionRepository,
                            energyConsumptionRepository,
                            eventRepository
                        );
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Replaces the shared instance under the lock; every later GetService returns it until
        /// Reset is called.
        /// </summary>
        public static void SetForTest(IDatabaseCleanupService instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        /// <summary>
        /// Clears the instance so that the next GetService builds a new one from the factories.
        /// </summary>
        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
