/*
 * Simulates one charging connector in memory. It keeps the current ConnectorState, a lock flag and
 * the last current target under a single lock, and mirrors changes to the owning
 * ConnectorsController. Caller-requested transitions (stop, suspend, resume, availability) are
 * checked against the current state, queued as a status event through the controller, then echoed
 * as a JSON message through the controller's Server. States pushed in by the controller's RPC
 * handler arrive through SetStatus. Hardware-only operations such as contactors, RCD tripping, lid
 * unlocking and the Bender test just report success.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    internal class Connector : IConnector
    {
        /// <summary>
        /// Guards _state, _locked and _target. Every status change queues its event while still
        /// holding this lock, so events for one connector keep the order of the changes.
        /// </summary>
        private readonly object _thisLock = new object();
        private readonly ConnectorSettings _settings;
        private readonly ConnectorsController _connectorsController;
        /// <summary>
        /// Starts in state A; the constructor fills in its ConnectorId.
        /// </summary>
        private ConnectorState _state = new ConnectorState {State = ConnectorStateEnum.A};
        private bool _locked;
        /// <summary>
        /// Last value passed to SetChargingCurrent; 0 until the first call.
        /// </summary>
        private int _target;

        public int ConnectorId => _settings.ConnectorId;
        // As the real connector: one connector per EVSE, numbered like the connector.
        public int EvseConnectorId => 1;
        public int EvseId => _settings.ConnectorId;
        public LockingSettings Locking => _settings.Locking;
        /// <summary>
        /// Only stored; nothing in this class reads it.
        /// </summary>
        public int StartChargingTimeoutSeconds { get; set; }
        public ConnectorStateMachine DefaultStateMachine => _settings.DefaultStateMachine;
        public NumberOfPhases NumberOfPhases => _settings.NumberOfPhases;
        public ConnectorType Type => _settings.Type;

        /// <summary>
        /// The setter replaces the state as is, unlike SetStatus: it neither stamps the ConnectorId
        /// nor queues an event for the controller.
        /// </summary>
        public ConnectorState Status
        {
            get
            {
                lock (_thisLock)
                {
                    return _state;
                }
            }
            set
            {
                lock (_thisLock)
                {
                    _state = value;
                }
            }
        }

        public Connector(ConnectorSettings settings, ConnectorsController connectorsController)
        {
            _settings = settings;
            _connectorsController = connectorsController;
            _state.ConnectorId = settings.ConnectorId;
        }

        /// <summary>
        /// The given state becomes current and gets this connector's id stamped into it, so a state
        /// built for another id is still reported under this connector. The controller then gets a
        /// status event. The server is not sent anything, since this path carries states that came
        /// from the server.
        /// </summary>
        public void SetStatus(ConnectorState state)
        {
            lock (_thisLock)
            {
                _state = state;
                _state.ConnectorId = ConnectorId;
                SendStateUpdate();
            }
        }

        public int LastChargingCurrentTarget
        {
            get
            {
                lock (_thisLock)
                {
                    return _target;
                }
            }
        }

        /// <summary>
        /// Records the target under the lock, then sends a SetChargingCurrentMessage for this
        /// connector to the server. The result is true regardless of what the server does with it.
        /// </summary>
        public bool SetChargingCurrent(int current)
        {
            lock (_thisLock)
            {
                _target = current;
            }
            _connectorsController.Server.Send(new SetChargingCurrentMessage { Id = ConnectorId, Target = current});
            return true;
        }

        /// <summary>
        /// Lock and Unlock only flip a flag. Each returns false when the connector already has the
        /// requested lock state; for example, a second Lock in a row returns false.
        /// </summary>
        public bool Lock()
        {
            lock (_thisLock)
            {
                if (_locked)
                    return false;

                _locked = true;
            }
            return true;
        }

        public bool Unlock()
        {
            lock (_thisLock)
            {
                if (!_locked)
                    return false;

                _locked = false;
            }
            return true;
        }

        public bool UnlockLid() => true;

        public bool StartCharging(ConnectorStateMachine stateMachine, bool shouldLockConnector)
        {
            // OR-assignment means a request with shouldLockConnector false never unlocks a
            // connector that is already locked; stateMachine is ignored.
            lock (_thisLock) _locked |= shouldLockConnector;
            _connectorsController.Server.Send(new StartChargingMessage { Id = ConnectorId, LockConnector = shouldLockConnector });
            return true;
        }

        public bool StartChargingOnAll(ConnectorStateMachine stateMachine, bool shouldLockConnector)
        {
            // Sends a single StartChargingMessage with id 0 instead of this connector's id. Unlike
            // StartCharging, it leaves the local lock flag and state unchanged.
            _connectorsController.Server.Send(new StartChargingMessage { Id = 0, LockConnector = shouldLockConnector });
            return true;
        }

        public bool StopCharging()
        {
            lock (_thisLock)
            {
                switch (_state.State)
                {
                    case ConnectorStateEnum.C:
                    case ConnectorStateEnum.D:
                    case ConnectorStateEnum.Charging:
                    case ConnectorStateEnum.Suspended:
                    case ConnectorStateEnum.SuspendedEV:
                    case ConnectorStateEnum.SuspendedEVSE:
                    case ConnectorStateEnum.Finishing:
                    case ConnectorStateEnum.I:
                        // The local state changes first and is queued as an event, then the server
                        // is told the same state as its integer value.
                        _state.State = ConnectorStateEnum.Finishing;
                        SendStateUpdate();
                        _connectorsController.Server.Send(new SetStateMessage { Id = ConnectorId, State = (int)ConnectorStateEnum.Finishing });
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only the charging states (C, D and Charging) may be suspended.
        /// </summary>
        public bool SuspendCharging()
        {
            // The target is plain Suspended, not SuspendedEV or SuspendedEVSE, and only this state
            // is accepted by ResumeCharging.
            lock (_thisLock)
            {
                switch (_state.State)
                {
                    case ConnectorStateEnum.C:
                    case ConnectorStateEnum.D:
                    case ConnectorStateEnum.Charging:
                        _state.State = ConnectorStateEnum.Suspended;
                        SendStateUpdate();
                        _connectorsController.Server.Send(new SetStateMessage { Id = ConnectorId, State = (int)ConnectorStateEnum.Suspended });
                        return true;
                }
                return false;
            }
        }

        public bool ResumeCharging()
        {
            lock (_thisLock)
            {
                if (_state.State == ConnectorStateEnum.Suspended)
                {
                    // Resuming always goes back to C, even when the connector was in D or Charging
                    // before it was suspended.
                    _state.State = ConnectorStateEnum.C;
                    SendStateUpdate();
                    _connectorsController.Server.Send(new SetStateMessage { Id = ConnectorId, State = (int)ConnectorStateEnum.C });
                    return true;
                }
                return false;
            }
        }

        public bool TripRCD() => true;

        public bool ResetTemporaryFault()
        {
            lock (_thisLock)
            {
                // Only clears the fault code: no event is queued and no message is sent to the
                // server.
                _state.FaultCode = ConnectorFault.None;
            }
            return true;
        }

        public bool TurnOnContactor() => true;

        public bool TurnOffContactor() => true;

        public bool Iec15118ProtocolFailed(ConnectorStateMachine fallBackProtocol) => true;

        /// <summary>
        /// Only Unavailable can be made available, and it always returns to A whatever state it had
        /// before SetUnavailable.
        /// </summary>
        public bool SetAvailable()
        {
            lock (_thisLock)
            {
                if (_state.State == ConnectorStateEnum.Unavailable)
                {
                    _state.State = ConnectorStateEnum.A;
                    SendStateUpdate();
                    _connectorsController.Server.Send(new SetStateMessage { Id = ConnectorId, State = (int)ConnectorStateEnum.A });
                    return true;
                }
                return false;
            }
        }

        public bool SetUnavailable()
        {
            lock (_thisLock)
            {
                // Every listed state, including C and D, can become Unavailable. Charging,
                // SuspendedEV, SuspendedEVSE, Unavailable itself and any other state return false.
                switch (_state.State)
                {
                    case ConnectorStateEnum.A:
                    case ConnectorStateEnum.B:
                    case ConnectorStateEnum.C:
                    case ConnectorStateEnum.D:
                    case ConnectorStateEnum.E:
                    case ConnectorStateEnum.Suspended:
                    case ConnectorStateEnum.I:
                    case ConnectorStateEnum.Finishing:
                    case ConnectorStateEnum.Occupied:
                        _state.State = ConnectorStateEnum.Unavailable;
                        SendStateUpdate();
                        _connectorsController.Server.Send(new SetStateMessage { Id = ConnectorId, State = (int)ConnectorStateEnum.Unavailable });
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool TestBender() => true;

        /// <summary>
        /// Hands the current state to the controller, which stores it for this connector and queues
        /// a snapshot of all connectors' states.
        /// </summary>
        private void SendStateUpdate()
        {
            _connectorsController.AddEvent(ConnectorId, _state);
        }

        /// <summary>
        /// Each message serializes with its JsonProperty names as JSON keys, plus fixed driver and
        /// action strings that identify the kind of message.
        /// </summary>
        private class SetChargingCurrentMessage
        {
            [Newtonsoft.Json.JsonProperty("id")] public int Id;
            [Newtonsoft.Json.JsonProperty("driver")] public string Driver = "ConnectorsController";
            [Newtonsoft.Json.JsonProperty("action")] public string Action = "SetChargingCurrentMessage";
            [Newtonsoft.Json.JsonProperty("target")] public int Target;
        }

        private class StartChargingMessage
        {
            [Newtonsoft.Json.JsonProperty("id")] public int Id;
            [Newtonsoft.Json.JsonProperty("driver")] public string Driver = "ConnectorsController";
            [Newtonsoft.Json.JsonProperty("action")] public string Action = "StartChargingMessage";
            [Newtonsoft.Json.JsonProperty("lockConnector")] public bool LockConnector;
        }

        /// <summary>
        /// Public, unlike the other two messages. State carries the ConnectorStateEnum value cast
        /// to int.
        /// </summary>
        public class SetStateMessage
        {
            [Newtonsoft.Json.JsonProperty("id")] public int Id;
            [Newtonsoft.Json.JsonProperty("driver")] public string Driver = "ConnectorsController";
            [Newtonsoft.Json.JsonProperty("action")] public string Action = "SetStateMessage";
            [Newtonsoft.Json.JsonProperty("state")] public int State;
        }
    }
}
