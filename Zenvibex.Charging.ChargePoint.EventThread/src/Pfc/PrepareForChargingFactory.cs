/*
 * Chooses the prepare-for-charging implementation. An instance stored through SetForTest is
 * returned as is. Otherwise the shared services are resolved from their providers, and the variant
 * is picked by the configured authorization type. PlugAndCharge gives PrepareForChargingNoAuth,
 * and any other type gives PrepareForChargingWithAuthentication, which also receives the
 * diagnostics queue.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    static class PrepareForChargingFactory
    {
        /// <summary>
        /// Static, so once it is set, every Create call returns this same instance until Reset
        /// clears it.
        /// </summary>
        private static IPrepareForCharging _testInstance;

        public static IPrepareForCharging Create(ConnectorLogicCollection connectorLogicCollection)
        {
            if (_testInstance != null)
            {
                return _testInstance;
            }
            var guiInformant = GuiInformantProvider.GetInformant();
            var pmService = PowerManagementServiceProvider.GetService();
            var threadCreator = ThreadCreatorProvider.GetThreadCreator();
            var internalEventQueue = InternalEventQueueAccessProvider.Get();
            // Resolved on both paths, but passed only to the authenticating variant.
            var diagnosticsQueue = DiagnosticEventQueueProvider.GetQueue();

            if (ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.PlugAndCharge)
            {
                return new PrepareForChargingNoAuth(guiInformant, connectorLogicCollection,
                    pmService, internalEventQueue, threadCreator);
            }

            return new PrepareForChargingWithAuthentication(guiInformant, connectorLogicCollection,
                pmService, internalEventQueue, threadCreator, diagnosticsQueue);
        }

        public static void SetForTest(IPrepareForCharging prepareForCharging)
        {
            _testInstance = prepareForCharging;
        }

        public static void Reset()
        {
            _testInstance = null;
        }
    }
}
