/*
 * Keeps one shared charge-point service core, built lazily and guarded by a single lock. The first
 * GetCore call builds it from the providers for user identification, reservations, task
 * scheduling, diagnostics upload, threads, internal events, configuration and diagnostic events.
 * Later calls return that same object until SetTestCore replaces it or Reset clears it; the next
 * GetCore after Reset builds a new one.
 */
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public static class ChargePointServiceCoreProvider
    {
        private static readonly object _lockThis = new();
        private static Common.ChargePointService.IChargePointServiceCore? _chargePointServiceCore;

        public static Common.ChargePointService.IChargePointServiceCore GetCore()
        {
            // The lock is taken on every call, not only while the field is null, so a reader never
            // overlaps a concurrent SetTestCore or Reset.
            lock (_lockThis)
            {
                // The core is built inside the lock, so two threads calling at once still get the
                // same instance.
                _chargePointServiceCore ??= new ChargePointServiceCore(UserIdentificationRepositoryFactory.Create(),
                    ReservationManagerProvider.GetInstance(),
                    TaskSchedulerServiceProvider.GetService(),
                    DiagnosticsUploadServiceProvider.GetService(),
                    Zenvibex.Charging.Common.ThreadCreatorProvider.GetThreadCreator(),
                    Common.InternalEventQueueAccessProvider.Get(),
                    new ChargePointConfigurationAccess(),
                    Common.DiagnosticEvents.DiagnosticEventQueueProvider.GetQueue());

                return _chargePointServiceCore;
            }
        }

        public static void SetTestCore(Common.ChargePointService.IChargePointServiceCore chargePointServiceCore)
        {
            lock (_lockThis)
            {
                _chargePointServiceCore = chargePointServiceCore;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _chargePointServiceCore = null;
            }
        }
    }
}
