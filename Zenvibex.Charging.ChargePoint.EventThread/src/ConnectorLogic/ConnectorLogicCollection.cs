/*
 * Holds one connector logic per connector id and serves lookups by id or by EVSE. It is built
 * either from a connectors controller, creating each logic through ConnectorLogicFactory, or from
 * ready-made logics. In both cases, duplicate ids make ToDictionary throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal class ConnectorLogicCollection
    {
        private readonly Dictionary<int, IConnectorLogic> _connectorLogicDict;

        public ConnectorLogicCollection(IConnectorsController connectorsController)
        {
            _connectorLogicDict = connectorsController.Connectors.ToDictionary(
                c => c.ConnectorId,
                c => ConnectorLogicFactory.Create(connectorsController, c));
        }

        public ConnectorLogicCollection(IEnumerable<IConnectorLogic> connectorLogicList)
        {
            _connectorLogicDict = connectorLogicList.ToDictionary(c => c.ConnectorId, c => c);
        }

        public int Count => _connectorLogicDict.Count;

        public IEnumerable<IConnectorLogic> GetConnectors()
        {
            return _connectorLogicDict.Select(p => p.Value);
        }

        public IConnectorLogic GetById(int connectorId)
        {
            // An unknown id throws KeyNotFoundException.
            return _connectorLogicDict[connectorId];
        }

        /// <summary>
        /// Pairs every stored logic with every connector setting of the EVSE and keeps the pairs
        /// whose ids match, so only logics the EVSE lists are returned. An unknown EVSE id throws
        /// ArgumentException.
        /// </summary>
        public IEnumerable<IConnectorLogic> GetForEvse(int evseId)
        {
            var e = ChargePointSettingsProvider.Settings.Evses.Where(e => e.EvseId == evseId).FirstOrDefault();
            if (e == null)
                throw new ArgumentException("No EVSE with such protocol id: " + evseId);

            return _connectorLogicDict
                .SelectMany(con => e.Connectors, (con, sett) => new { con, sett })
                .Where(a => a.con.Key == a.sett.ConnectorId)
                .Select(a => a.con.Value);
        }
    }
}
