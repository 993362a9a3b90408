/*
 * Lazily creates one shared ReservationManager, wired to a repository from
 * ChargingReservationRepositoryFactory and to the internal event queue. A double-checked lock
 * ensures that concurrent first calls build only one instance.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public static class ReservationManagerProvider
    {
        private static readonly object _lock = new object();
        private static IReservationManager _instance;

        public static IReservationManager GetInstance()
        {
            if (_instance == null) {
                lock (_lock) {
                    if (_instance == null) {
                        var internalEventQueueAccess = InternalEventQueueAccessProvider.Get();
                        _instance = new ReservationManager(ChargingReservationRepositoryFactory.Create(),
                            internalEventQueueAccess);
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// After Reset, the next GetInstance builds a fresh manager; references already handed out
        /// keep the old one.
        /// </summary>
        public static void Reset()
        {
            lock (_lock) {
                _instance = null;
            }
        }
    }



}
