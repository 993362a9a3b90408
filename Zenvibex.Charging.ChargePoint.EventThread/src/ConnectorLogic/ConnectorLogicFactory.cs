/*
 * Builds the connector logic for one connector. After null checks, a test creator set through
 * SetForTest takes over until Reset. Otherwise it finds the owning EVSE in the settings, creates
 * that connector's limits workflow and initial-charging tracker, and wires them into a
 * ConnectorLogic with the shared Modbus server.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal static class ConnectorLogicFactory
    {
        private static Func<int, IConnectorLogic> _createTestConnectorLogic;

        public static IConnectorLogic Create(IConnectorsController connectorsController, IConnector connector)
        {
            if (connectorsController == null)
                throw new ArgumentNullException(nameof(connectorsController));

            if (connector == null)
                throw new ArgumentNullException(nameof(connector));

            // The test creator receives only the connector id.
            if (_createTestConnectorLogic != null)
                return _createTestConnectorLogic(connector.ConnectorId);

            var evse = ChargePointSettingsProvider.Settings.Evses.GetEvseByConnectorId(connector.ConnectorId);
            // A connector that no EVSE in the settings lists throws here.
            if (evse == null)
                throw new NullReferenceException("Found no EVSE with ConnectorId=" + connector.ConnectorId);

            // The workflow and the ConnectorLogic below get the same EVSE id.
            var chargingLimitsWorkflow = ChargingLimitsWorkflowFactory.Create(evse.EvseId, connector);
            var initialChargingTracker = new InitialChargingTracker(connector.ConnectorId, TimerServiceProvider.GetService());

            return new ConnectorLogic(evse.EvseId, connectorsController, connector, chargingLimitsWorkflow, initialChargingTracker, ModbusServerProvider.GetInstance());
        }

        public static void SetForTest(Func<int, IConnectorLogic> creationFunc)
        {
            _createTestConnectorLogic = creationFunc;
        }

        public static void Reset()
        {
            _createTestConnectorLogic = null;
        }
    }
}
