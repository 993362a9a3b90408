/*
 * Builds the connector controller configuration from charge point settings. Authorization becomes
 * PlugAndCharge only for the registration procedure and Standard otherwise. Connectors from all
 * EVSEs are flattened in order, and each is forced to one phase when its EVSE's grid connection is
 * single-phase.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public class ConnectorsControllerSettings
    {
        public ConnectorsControllerAuthorizationMode AuthorizationMode { get; set; }
        
        public LeakageDevice LeakageDevice { get; set; }

        public static ConnectorsControllerSettings FromChargePointSettings(ChargePointSettings cpSettings)
        {
            var result = new ConnectorsControllerSettings();

            result.AuthorizationMode = cpSettings.Authorization.Type ==
                                       AuthorizationType.RegistrationProcedure
                ? ConnectorsControllerAuthorizationMode.PlugAndCharge
                : ConnectorsControllerAuthorizationMode.Standard;

            foreach (var evse in cpSettings.Evses)
            {
                // This is overwritten for each EVSE, so the last EVSE's leakage device wins. With
                // no EVSEs the default value remains.
                result.LeakageDevice = evse.LeakageDevice;

                foreach (var connector in evse.Connectors)
                {
                    var newConnector = connector.Clone();

                    // The phase override is applied to the value returned by Clone, not to the
                    // connector from cpSettings.
                    if (evse.GridConnection.ConnectedToASinglePhase)
                        newConnector.NumberOfPhases = NumberOfPhases.OnePhase;

                    result.Connectors.Add(newConnector);
                }
            }

            return result;
        }

        /// <summary>
        /// List order defines numbering: ConnectorsController treats index i as connector id i+1
        /// and sends entries in this order to the driver.
        /// </summary>
        public List<ConnectorSettings> Connectors { get; set; } = new List<ConnectorSettings>();
    }
}
