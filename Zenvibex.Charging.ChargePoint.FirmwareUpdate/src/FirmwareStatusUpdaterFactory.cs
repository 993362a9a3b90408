/*
 * Supplies the IFirmwareStatusUpdater. A test updater takes priority until Reset; otherwise each
 * call builds a new FirmwareStatusUpdater.
 */
namespace Zenvibex.Charging.ChargePoint.FirmwareUpdate
{
    using Comm.CentralSystem;
    using Common.DiagnosticEvents;


    public static class FirmwareStatusUpdaterFactory
    {
        private static IFirmwareStatusUpdater _testUpdater = null;

        public static IFirmwareStatusUpdater Create()
        {
            if (_testUpdater != null)
            {
                return _testUpdater;
            }

            // Built from the shared comm handler and the diagnostic event queue.
            return new FirmwareStatusUpdater(CommHandlerProvider.Instance, DiagnosticEventQueueProvider.GetQueue());
        }

        public static void SetForTest(IFirmwareStatusUpdater testAdapter)
        {
            _testUpdater = testAdapter;
        }

        public static void Reset()
        {
            _testUpdater = null;
        }
    }
}
