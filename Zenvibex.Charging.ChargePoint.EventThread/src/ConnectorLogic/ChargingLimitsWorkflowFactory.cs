/*
 * Chooses the charging-limits workflow for one connector. A test instance set through SetForTest
 * takes over until Reset. Otherwise the power-management setting picks the full or the simple
 * workflow, both built on the shared timer service and Modbus server.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal static class ChargingLimitsWorkflowFactory
    {
        private static IChargingLimitsWorkflow _testInstance;

        public static IChargingLimitsWorkflow Create(int evseProtocolId, IConnector connector)
        {
            // The same test instance is returned to every caller, whatever the connector.
            if (_testInstance != null) return _testInstance;

            return ChargePointSettingsProvider.Settings.PowerManagement.IsEnabled()
                ? new ChargingLimitsWorkflow(evseProtocolId, connector, TimerServiceProvider.GetService(), ModbusServerProvider.GetInstance())
                : new SimpleChargingLimitsWorkflow(evseProtocolId, connector, TimerServiceProvider.GetService(), ModbusServerProvider.GetInstance());
        }

        public static void SetForTest(IChargingLimitsWorkflow testInstance) => _testInstance = testInstance;
        public static void Reset() => _testInstance = null;
    }
}
