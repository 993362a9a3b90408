/*
 * Declares the per-connector control surface and the controller's authorization modes. Each
 * connector carries three ids (ConnectorId, EvseId, EvseConnectorId), its locking settings,
 * default state machine, type and a settable status, and every action method reports success as a
 * bool.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public enum ConnectorsControllerAuthorizationMode
    {
        AuthorizationRequired = 1,
        PlugAndCharge = 2,
        /// <summary>
        /// Standard is an alias of AuthorizationRequired, so both equal 1.
        /// </summary>
        Standard = AuthorizationRequired
    }

    public interface IConnector
    {
        int ConnectorId { get; }

        public int EvseConnectorId { get; }

        public int EvseId { get; }

        LockingSettings Locking { get; }

        ConnectorStateMachine DefaultStateMachine { get; }

        ConnectorType Type { get; }

        ConnectorState Status { get; set; }

        bool SetChargingCurrent(int current);

        bool Lock();

        bool Unlock();

        bool UnlockLid();

        /// <summary>
        /// The caller supplies the state machine to run and chooses whether the connector is locked
        /// for the session.
        /// </summary>
        bool StartCharging(ConnectorStateMachine stateMachine, bool shouldLockConnector);

        bool StartChargingOnAll(ConnectorStateMachine stateMachine, bool shouldLockConnector);

        bool StopCharging();

        bool SuspendCharging();

        bool ResumeCharging();

        bool TripRCD();

        bool ResetTemporaryFault();

        bool TurnOnContactor();

        bool TurnOffContactor();

        /// <summary>
        /// Receives the state machine to fall back to once the 15118 protocol has failed.
        /// </summary>
        bool Iec15118ProtocolFailed(ConnectorStateMachine fallBackProtocol);

        bool SetAvailable();

        bool SetUnavailable();

        bool TestBender();

        int LastChargingCurrentTarget { get; }
    }
}
