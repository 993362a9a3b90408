/*
 * Builds the charge point and everything it runs on, unless a test hook is set, in which case that
 * hook's result is returned instead. Shared services come from providers. One connector logic
 * collection is created over the drivers' connectors controller. One EVSE is built per configured
 * EVSE entry, and that array is handed to authentication, the PFC communicator and the charge
 * point itself. SetForTest installs the hook and Reset clears it; without Reset, every later
 * Create call keeps returning the test object.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread
{
    using Zenvibex.Charging.ChargePoint.Common;
    using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
    using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
    using Zenvibex.Charging.ChargePoint.Drivers;
    using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
    using Zenvibex.Charging.ChargePoint.EventThread.EventQueue;
    using Zenvibex.Charging.ChargePoint.EventThread.Gui;
    using Zenvibex.Charging.ChargePoint.EventThread.Pfc;
    using Zenvibex.Charging.ChargePoint.Services;
    using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
    using Zenvibex.Charging.ChargePoint.Settings;
    using Zenvibex.Charging.Common;
    using Zenvibex.Charging.Common.PowerManagement;
    using System;

    public static class ChargePointFactory
    {
        /// <summary>
        /// While non-null, Create returns whatever this delegate builds and ignores its
        /// guiController argument.
        /// </summary>
        private static Func<IChargePoint> _createTestChargePoint = null;

        public static IChargePoint Create(IGuiController guiController)
        {
            if (_createTestChargePoint != null)
                return _createTestChargePoint();

            var internalEventChecker = InternalEventCheckerFactory.Create();
            var powerManagementService = PowerManagementServiceProvider.GetService();

            var driverCollection = DriverProvider.Instance;
            var connectorsController = driverCollection.ConnectorsController;

            // One collection is shared by every EVSE and by the prepare-for-charging logic, so
            // they all work on the same connector state.
            var connectorLogics = new ConnectorLogicCollection(connectorsController);

            var settings = ChargePointSettingsProvider.Settings;
            // The array length follows the settings, and the order is kept. For example, two
            // configured EVSEs give evses[0] and evses[1] from Evses[0] and Evses[1]. Zero entries
            // give an empty array.
            var evses = new IEvse[settings.Evses.Count];
            for (int i = 0; i < evses.Length; i++)
            {
                evses[i] = EvseFactory.Create(connectorLogics, settings.Evses[i]);
            }

            var prepareForCharging = PrepareForChargingFactory.Create(connectorLogics);

            var guiInformant = GuiInformantProvider.GetInformant();

            var threadCreator = ThreadCreatorProvider.GetThreadCreator();
            var authenticationProcessor = new AuthenticationProcessor(
                DiagnosticEventQueueProvider.GetQueue(),
                threadCreator,
                guiInformant,
                InternalEventQueueAccessProvider.Get(), 
                ReservationManagerProvider.GetInstance(),
                TimerServiceProvider.GetService(),
                evses,
                driverCollection);

            // The checker's own event queue is passed here, so the postprocessor works on the same
            // queue the checker uses.
            var internalEventPostprocessor = new InternalEventPostprocessor(
                    internalEventChecker.EventQueue,
                    powerManagementService,
                    driverCollection);

            // The same evses array reaches ChargePoint, the PFC communicator and the
            // authentication processor, so all three see the same EVSE objects.
            return new ChargePoint(connectorsController, evses, guiController,
                     prepareForCharging, authenticationProcessor, internalEventPostprocessor,
                     internalEventChecker, guiInformant, new SessionTokenShell(),
                     new PfcToEvseCommunicator(evses),
                     DiagnosticEventQueueProvider.GetQueue());
        }

        public static void SetForTest(Func<IChargePoint> creationFunc)
            => _createTestChargePoint = creationFunc;

        public static void Reset()
            => _createTestChargePoint = null;
    }
}
