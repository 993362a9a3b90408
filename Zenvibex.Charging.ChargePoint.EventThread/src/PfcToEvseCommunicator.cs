/*
 * Maps every connector id to its owning EVSE once, at construction, and answers whether a
 * connector's EVSE is in a state that lets charging begin.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal class PfcToEvseCommunicator : IPfcToEvseCommunicator
    {
        private readonly Dictionary<int, IEvse> _connectorToEvse =
            new Dictionary<int, IEvse>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException if two connectors share an id, even across
        /// different EVSEs.
        /// </summary>
        public PfcToEvseCommunicator(IEnumerable<IEvse> evses)
        {
            foreach (IEvse evse in evses)
            {
                foreach (IConnectorLogic connector in evse.Connectors)
                {
                    _connectorToEvse.Add(connector.ConnectorId, evse);
                }
            }
        }

        /// <summary>
        /// An unknown connector id yields false. Otherwise only Available, Reserved, Finishing and
        /// Preparing allow charging, and the EVSE's State is read on each call.
        /// </summary>
        public bool CanChargeOnConnector(int connectorId)
        {
            if (!_connectorToEvse.TryGetValue(connectorId, out IEvse evse))
                return false;

            return evse.State == EvseState.Available
                   || evse.State == EvseState.Reserved
                   || evse.State == EvseState.Finishing
                   || evse.State == EvseState.Preparing;
        }
    }
}
