/*
 * Builds an InternalEventChecker from global singletons: the driver collection, the shared
 * internal event queue, and one energy meter per EVSE listed in the settings. A checker set with
 * SetForTest is returned in place of a new one until Reset clears it.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    internal static class InternalEventCheckerFactory
    {
        private static IInternalEventChecker _testEventChecker;

        /// <summary>
        /// Without a test override, each call builds a new checker and listener, but they all share
        /// the single queue from InternalEventQueueProvider.
        /// </summary>
        public static IInternalEventChecker Create()
        {
            if (_testEventChecker != null)//you can set the test evenrt checker - other wise you can inject mock stuff in
            {
                return _testEventChecker;
            }

            var driverCollection = DriverProvider.Instance;


            var internalEventQueue = InternalEventQueueProvider.GetQueue();

            var connectorController = driverCollection.ConnectorsController;
            var nfcRfidReader = driverCollection.NfcRfidReader;
            var serviceButton = driverCollection.ServiceButton;
            IList<IEnergyMeter> energyMeters = new List<IEnergyMeter>();

            foreach (var evse in ChargePointSettingsProvider.Settings.Evses)
            {
                // Meters are looked up by EvseId and passed to the listener in the order the
                // settings list the EVSEs.
                var energyMeter = driverCollection.EnergyMeter[evse.EvseId];
                energyMeters.Add(energyMeter);
            }
            var hardwareEventListener = new HardwareEventListener(connectorController, nfcRfidReader, serviceButton, energyMeters);

            var threadCreator = ThreadCreatorProvider.GetThreadCreator();
            return new InternalEventChecker(internalEventQueue, hardwareEventListener, connectorController, threadCreator);
        }

        public static void SetForTest(IInternalEventChecker eventChecker)
        {
            // Stored in a static field, so the override applies to every caller until Reset runs.
            _testEventChecker = eventChecker;
        }

        public static void Reset()
        {
            _testEventChecker = null;//one test is over, next test should NOT be affected
        }


    }
}
