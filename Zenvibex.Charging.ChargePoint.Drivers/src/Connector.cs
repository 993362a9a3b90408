/*
 * Wraps one connector of the IEC charge controller. ConnectorsController builds each instance from
 * its settings and the status it reads at startup, and hands it the device descriptor. The
 * controller's read loop later overwrites Status after each status read. Commands that need more
 * than a connector number fill a small struct (15118 failure, charging current, start) and pass it
 * by reference; the others pass ConnectorId directly. Each result is only logged at debug level
 * and returned, with no retry, so callers decide what a false means.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// Driver for one connector: each command is a single ioctl on the shared controller device
    /// file, addressed by ConnectorId, and returns false when the ioctl returns -1.
    /// </summary>
    internal class Connector : IecNative, IConnector
    {
        private readonly ILogger _log;
        private readonly int _fd;
        private readonly object _statusLock = new object();

        /// <summary>
        /// Starts as the status passed to the constructor; later values arrive whole through the
        /// Status setter.
        /// </summary>
        private ConnectorState _status;

        public int ConnectorId { get; }

        public int EvseConnectorId { get; }

        public int EvseId { get; }

        public LockingSettings Locking { get; }

        /// <summary>
        /// Sent unchanged, in seconds, as the timeout of both start messages. It is copied once in
        /// the constructor, so a later settings change does not reach an existing instance.
        /// </summary>
        public int StartChargingTimeoutSeconds { get; }

        public ConnectorStateMachine DefaultStateMachine { get; }

        public ConnectorType Type { get; }

        public ConnectorState Status
        {
            get
            {
                // Status is written by the controller's read loop on another task, so reads and
                // writes go through the same lock.
                lock (_statusLock)
                    return _status;
            }
            set
            {
                lock (_statusLock)
                    _status = value;
            }
        }

        /// <summary>
        /// Written only by SetChargingCurrent, so it reads 0 until the first call.
        /// </summary>
        public int LastChargingCurrentTarget { get; private set; }

        /// <summary>
        /// The file descriptor belongs to ConnectorsController, which opens and closes the device;
        /// this class only borrows it.
        /// </summary>
        public Connector(int fd, ConnectorState initialState, ConnectorSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // Each instance gets its own logger named after its connector, for example "Connector
            // #2" for ConnectorId 2.
            _log = LoggerFactory.CreateLogger("Connector #" + settings.ConnectorId);
            _fd = fd;
            _status = initialState;

            Type = settings.Type;
            DefaultStateMachine = settings.DefaultStateMachine;
            StartChargingTimeoutSeconds = settings.StartChargingTimeoutSeconds;
            Locking = settings.Locking;

            ConnectorId = settings.ConnectorId;
            // EvseId is taken from ConnectorId, so each EVSE holds exactly one connector, which is
            // always connector 1 within that EVSE.
            EvseId = settings.ConnectorId;
            EvseConnectorId = 1;
        }

        /// <summary>
        /// Tells the controller that the 15118 exchange failed and which state machine to fall back
        /// to.
        /// </summary>
        public bool Iec15118ProtocolFailed(ConnectorStateMachine fallBackProtocol)
        {
            // The enum's numeric value is sent as is, so renumbering ConnectorStateMachine changes
            // what the device receives.
            iec_15118_proto_failed msg = new iec_15118_proto_failed {
				socket = ConnectorId,
                fallback_protocol = (int)fallBackProtocol
			};

            var success = ioctl(_fd, IEC_IOCTL_15118_PROTO_FAILED, ref msg) != -1;
            _log.Debug("ioctl IEC_IOCTL_15118_PROTO_FAILED (fallback {2}) on connector #{0} -> {1}", ConnectorId, success, fallBackProtocol);

            return success;
        }

        public bool Lock()
        {
            // Plain commands pass the connector number itself as the ioctl argument, and no struct
            // is built.
            var result = ioctl(_fd, IEC_IOCTL_CONNECTOR_LOCK, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_CONNECTOR_LOCK on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

        public bool ResetTemporaryFault()
        {
            // Sends the same ioctl as ConnectorsController.ResetFault, but always for this
            // connector's own ID.
            var result = ioctl(_fd, IEC_IOCTL_RESET_FAULT, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_RESET_FAULT on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

		public bool ResumeCharging()
        {
			// ResumeCharging and SuspendCharging send the CONTINUE and PAUSE codes of one pair;
			// StopCharging uses its own STOP code.
			var result = ioctl(_fd, IEC_IOCTL_CHARGING_CONTINUE, ConnectorId);
			var success = result != -1;
			_log.Debug("ioctl IEC_IOCTL_CHARGING_CONTINUE on connector #{0} -> {1}", ConnectorId, success);

			return success;
		}

        public bool SetAvailable()
        {
            var result = ioctl(_fd, IEC_IOCTL_SET_AVAILABLE, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_SET_AVAILABLE on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

		/// <summary>
		/// The target is recorded before the ioctl, so it holds the requested value even when the
		/// ioctl fails.
		/// </summary>
		public bool SetChargingCurrent(int current) {
            LastChargingCurrentTarget = current;

			// For example, SetChargingCurrent(16) on connector 2 sends socket 2 and max_current
			// 16, and the log shows 16 A.
			var msg = new charging_current {
				socket = ConnectorId,
				max_current = current
			};

			var result = ioctl(_fd, IEC_IOCTL_CHARGING_CURRENT_SET, ref msg);
			var success = result != -1;
			_log.Debug("ioctl IEC_IOCTL_CHARGING_CURRENT_SET = {2} A on connector #{0} -> {1}", ConnectorId, success, current);

			return success;
		}

		public bool SetUnavailable()
        {
            var result = ioctl(_fd, IEC_IOCTL_SET_UNAVAILABLE, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_SET_UNAVAILABLE on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

		public bool StartCharging(ConnectorStateMachine stateMachine, bool shouldLockConnector) {
			// The timeout comes from settings, not from the caller. With shouldLockConnector true
			// and a 60 second setting, the message carries locking 1 and timeout 60.
			var msg = new start_charging {
				socket = ConnectorId,
				protocol = (int) stateMachine,
				locking = shouldLockConnector ? 1 : 0,
				timeout = StartChargingTimeoutSeconds,
			};

			var result = ioctl(_fd, IEC_IOCTL_CHARGING_START, ref msg);
            var success = result != -1;
			_log.Debug("ioctl IEC_IOCTL_CHARGING_START on connector #{0} -> {1}:\n  protocol: {2}\n  locking:  {3}\n  timeout:  {4} s",
					   ConnectorId, success, stateMachine, shouldLockConnector, StartChargingTimeoutSeconds);
			return success;
		}

		/// <summary>
		/// Socket 0 in the start message addresses every connector at once instead of this
		/// connector's own ID.
		/// </summary>
		public bool StartChargingOnAll(ConnectorStateMachine stateMachine, bool shouldLockConnector) {
			// Apart from socket, this message is the same as the one in StartCharging, including
			// this connector's own timeout setting, which is then sent for all connectors.
			var msg = new start_charging {
				socket = 0,
				protocol = (int) stateMachine,
				locking = shouldLockConnector ? 1 : 0,
                timeout = StartChargingTimeoutSeconds,
			};

			var result = ioctl(_fd, IEC_IOCTL_CHARGING_START, ref msg);
            var success = result != -1;
			// The log names connector #0 to match the socket value sent.
			_log.Debug("ioctl IEC_IOCTL_CHARGING_START on connector #0 -> {0}:\n  protocol: {1}\n  locking:  {2}\n  timeout:  {3} s",
					   success, stateMachine, shouldLockConnector, StartChargingTimeoutSeconds);

			return success;
		}

        public bool StopCharging()
        {
			var result = ioctl(_fd, IEC_IOCTL_CHARGING_STOP, ConnectorId);
			var success = result != -1;
			_log.Debug("ioctl IEC_IOCTL_CHARGING_STOP on connector #{0} -> {1}", ConnectorId, success);

			return success;
		}

		public bool SuspendCharging()
        {
			var result = ioctl(_fd, IEC_IOCTL_CHARGING_PAUSE, ConnectorId);
			var success = result != -1;
			_log.Debug("ioctl IEC_IOCTL_CHARGING_PAUSE on connector #{0} -> {1}", ConnectorId, success);

			return success;
		}

        public bool TripRCD()
        {
            var result = ioctl(_fd, IEC_IOCTL_TRIP_RCD, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_TRIP_RCD on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

        public bool TurnOffContactor()
        {
            // TurnOffContactor and TurnOnContactor each send one fixed code. Nothing here checks
            // Status first, so the command is sent whatever the current state.
            var result = ioctl(_fd, IEC_IOCTL_CONTACTOR_OFF, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_CONTACTOR_OFF on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

        public bool TurnOnContactor()
        {
            var result = ioctl(_fd, IEC_IOCTL_CONTACTOR_ON, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_CONTACTOR_ON on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

        public bool Unlock()
        {
            // Unlock mirrors Lock with the unlock code. The stored Locking settings are not read
            // by either method.
            var result = ioctl(_fd, IEC_IOCTL_CONNECTOR_UNLOCK, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_CONNECTOR_UNLOCK on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

        public bool TestBender()
        {
            // Sends the same ioctl as ConnectorsController.TestBender, addressed to this
            // connector.
            var result = ioctl(_fd, IEC_IOCTL_TEST_BENDER, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_TEST_BENDER on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }

        public bool UnlockLid()
        {
            // Targets the lid rather than the plug lock, and this class has no matching lid-lock
            // method.
            var result = ioctl(_fd, IEC_IOCTL_LID_UNLOCK, ConnectorId);
            var success = result != -1;
            _log.Debug("ioctl IEC_IOCTL_LID_UNLOCK on connector #{0} -> {1}", ConnectorId, success);

            return success;
        }
    }
}
