/*
 * Lazily builds one shared scheduler under a double-checked lock. It wires the scheduler to a new
 * TaskStore, the comm handler, the diagnostics upload service, the firmware status updater and the
 * shared reservation manager. SetForTest substitutes another implementation, and Reset clears the
 * instance so the next GetService builds a new one.
 */
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.FirmwareUpdate;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public static class TaskSchedulerServiceProvider
    {
        private static readonly object _lockThis = new object();
        private static ITaskSchedulerService _instance;

        /// <summary>
        /// Creating the service does not start it; a caller must call Start before due tasks run.
        /// </summary>
        public static ITaskSchedulerService GetService()
        {
            if (_instance == null) {
                lock (_lockThis) {
                    if (_instance == null) {
                        var taskStore = new TaskStore();
                        var commHandler = CommHandlerProvider.Instance;
                        var queue = InternalEventQueueAccessProvider.Get();
                        var diagnosticsUploadService = DiagnosticsUploadServiceProvider.GetService();
                        // The scheduler keeps this manager reference, so resetting
                        // ReservationManagerProvider alone does not change what an existing
                        // scheduler uses.
                        var reservationManager = ReservationManagerProvider.GetInstance();
                        var firmwareStatusUpdater = FirmwareStatusUpdaterFactory.Create();

                        _instance = new TaskSchedulerService(commHandler, diagnosticsUploadService,
                            firmwareStatusUpdater, reservationManager, taskStore);
                    }
                }
            }

            return _instance;
        }

        public static void SetForTest(ITaskSchedulerService taskSchedulerService)
        {
            lock (_lockThis) {
                _instance = taskSchedulerService;
            }
        }

        public static void Reset()
        {
            lock (_lockThis) {
                _instance = null;
            }
        }
    }
}
