/*
 * Builds a VoltageCheckService for one EVSE from the shared driver, event-queue and thread-creator
 * providers. When a test instance has been set, that instance is returned for every EVSE instead.
 * Each real call creates a new service with its own timer thread.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public static class VoltageCheckServiceFactory
    {
        /// <summary>
        /// Shared by all calls until Reset sets it back to null.
        /// </summary>
        private static IVoltageCheckService _testInstance;

        public static IVoltageCheckService Create(EvseSettings evseSettings)
        {
            if (_testInstance != null)
            {
                return _testInstance;
            }

            // The meter is looked up by the same EVSE id the service uses for its settings and
            // events.
            var energyMeter = DriverProvider.Instance.EnergyMeter[evseSettings.EvseId];
            IInternalEventQueueAccess internalEventQueue = InternalEventQueueAccessProvider.Get();
            IDiagnosticEventQueue diagnosticQueue = DiagnosticEventQueueProvider.GetQueue();
            IThreadCreator threadCreator = ThreadCreatorProvider.GetThreadCreator();

            return new VoltageCheckService(energyMeter, internalEventQueue, diagnosticQueue, threadCreator, evseSettings.EvseId);
        }

        public static void SetForTest(IVoltageCheckService testInstance)
        {
            _testInstance = testInstance;
        }

        public static void Reset()
        {
            _testInstance = null;
        }
    }
}
