/*
 * Owns the fake connectors built from the controller settings and the queue of internal events
 * they produce. Connectors call AddEvent on every status change; it stores the new state and
 * appends an event holding all connectors' states. A consumer drains that queue one event at a
 * time through PollEvent. Handle, registered with the JSON-RPC server under
 * "ConnectorsController", lets a remote client push a new state into a connector. Firmware, reset
 * and watchdog calls only return fixed values.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Device.Gpio;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json.Linq;
using Zenvibex.CommonModules.JSonRpc;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    internal class ConnectorsController : IConnectorsController
    {
        private readonly List<Connector> _connectors;
        private readonly object _eventsLock = new object();
        private readonly List<InternalEvent> _events = new List<InternalEvent>();
        /// <summary>
        /// Last known state per connector, index-aligned with _connectors because both are built
        /// from settings.Connectors in the same order. Each starts as state A.
        /// </summary>
        private readonly List<ConnectorState> _connectorStates;
        private ConnectorsControllerSettings _settings;

        /// <summary>
        /// A new list is built on each access, so callers get a snapshot of the connectors.
        /// </summary>
        public ReadOnlyCollection<IConnector> Connectors => new ReadOnlyCollection<IConnector>(_connectors
            .Select(c => (IConnector)c).ToList());
        public Server Server { get; }

        /// <summary>
        /// Returns null when no connector has that id.
        /// </summary>
        public IConnector GetConnector(int connectorId) => _connectors
            .FirstOrDefault(c => c.ConnectorId == connectorId);

        public ConnectorsController(ConnectorsControllerSettings settings, Server server)
        {
            _settings = settings;
            this.Server = server;
            _connectors = settings.Connectors.Select(c => new Connector(c, this)).ToList();
            _connectorStates = settings.Connectors.Select(c => new ConnectorState { State = ConnectorStateEnum.A }).ToList();

            server.Register("ConnectorsController", Handle);
        }

        public void Dispose()
        {
        }

        public string GetDriverVersion() => "0";

        public string GetFirmwareVersion() => "0.0-fake";

        public string GetHardwareVersion() => "0.0-fake";

        public bool UpdateFirmware() => true;

        public bool Reset() => true;

        public bool ResetFault(int connectorId) => true;

        public bool WatchdogStop() => true;

        public bool WatchdogStart() => true;

        public bool TestBender(int connectorId) => true;

        /// <summary>
        /// First in, first out: the oldest event comes back first, and null is returned when the
        /// queue is empty.
        /// </summary>
        public InternalEvent PollEvent()
        {
            lock (_eventsLock)
            {
                if (_events.Count == 0)
                    return null;

                var e = _events.First();
                _events.RemoveAt(0);
                return e;
            }
        }

        public void AddEvent(int connectorId, ConnectorState state)
        {
            lock (_eventsLock)
            {
                // Each event gets its own array holding every connector's current state. For
                // example, with two connectors and a change on connector 2, the event holds
                // connector 1's last state and connector 2's new state.
                var internalEvent = new ConnectorStatusChangedInternalEvent(new ConnectorState[_connectorStates.Count]);
                for (var i = 0; i < _connectorStates.Count; i++)
                {
                    if (_connectors[i].ConnectorId == connectorId)
                        _connectorStates[i] = state;
                    internalEvent.States[i] = _connectorStates[i];
                }

                _events.Add(internalEvent);
            }
        }

        private JObject Handle(JObject request)
        {
            var response = new JObject();

            try
            {
                // A missing id becomes 0, which matches no connector unless one is numbered 0; the
                // request then changes nothing and returns an empty response.
                var id = request["id"]?.Value<int>() ?? 0;
                // cableStatus is a level: 3 sets the first three flags true and the fourth false.
                // Any value of 1 or more passes 32 instead of 0 as the numeric argument.
                var cableStatus = request["cableStatus"]?.Value<int>() ?? 0;
                var connectors = _connectors.Where(c => c.ConnectorId == id);
                foreach (var connector in connectors)
                {
                    var state = ConnectorStateFactory.Create(
                        id,
                        cableStatus >= 1,
                        cableStatus >= 2,
                        cableStatus >= 3,
                        cableStatus >= 4,
                        request["feedbackL1"]?.Value<bool>() ?? false,
                        request["feedbackL2"]?.Value<bool>() ?? false,
                        request["feedbackL3"]?.Value<bool>() ?? false,
                        (ConnectorStateEnum)(request["status"]?.Value<int>() ?? 0),
                        (ConnectorFault)(request["fault"]?.Value<int>() ?? 0),
                        cableStatus >= 1 ? 32 : 0,
                        DateTime.UtcNow);
                    connector.SetStatus(state);
                }
            }
            catch (Exception exception)
            {
                // Any parse or cast failure is returned as exception text in "error" instead of
                // being thrown.
                response["error"] = exception.ToString();
            }

            return response;
        }
    }
}
