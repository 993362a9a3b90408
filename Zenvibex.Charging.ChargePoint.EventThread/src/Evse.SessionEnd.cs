using System;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    /// <summary>
    /// The other half of Evse: the end of a session, the charging mode report and the EVSE's
    /// answer to a remote start.
    /// </summary>
    internal partial class Evse
    {
        /// <summary>
        /// Accepted only while no session runs here and the EVSE is neither unavailable nor
        /// faulted. A charging profile sent with the request is installed for the connector.
        /// </summary>
        public void CompleteRemoteStartTask(RemoteStartTransactionTask remoteStartTransactionTask)
        {
            string reason = null;
            if (_chargingSession.IsActive)
            {
                reason = "A charging session is already running on this EVSE";
            }
            else if (State == EvseState.Unavailable || State == EvseState.Faulted)
            {
                reason = $"EVSE is {State}";
            }

            if (reason != null)
            {
                remoteStartTransactionTask.TaskFinished(new RemoteStartTransactionTaskResult(RemoteStartStopStatus.Rejected, reason));
                return;
            }

            if (remoteStartTransactionTask.Parameters.ChargingProfile != null)
            {
                _chargingProfilesManager.SetChargingProfile(remoteStartTransactionTask.Parameters.ConnectorId, remoteStartTransactionTask.Parameters.ChargingProfile);
            }

            remoteStartTransactionTask.TaskFinished(new RemoteStartTransactionTaskResult(RemoteStartStopStatus.Accepted, null));
        }

        /// <summary>
        /// Stops the connector, closes the session in the database with its energy, sends
        /// StopTransaction and starts the timer that watches for the cable to be unplugged.
        /// </summary>
        private void StopSessionAndCharging(ChargingSessionStopReason reason, ChargePointSettings settings)
        {
            var connectorLogic = GetConnectorLogic(_chargingSession.ConnectorId);
            connectorLogic?.StopCharging();
            connectorLogic?.CancelChargingLimitsDiscovery();

            // A session closed as a power loss ends when the power went, as restored at start-up.
            DateTime endTime = reason == ChargingSessionStopReason.PowerLoss && _chargingSession.EndTimeUtc.HasValue
                ? _chargingSession.EndTimeUtc.Value
                : DateTime.UtcNow;
            var meterValueEnd = EnergyMeter.GetMeterValue().Item1;
            float maxSessionPower = _energyMeterService.GetMaxSessionPower();
            _energyMeterService.StopSession();

            // The meter counts in mWh: the difference divided by 1,000,000 is the energy in kWh.
            float consumedKWh = meterValueEnd.Diff(_chargingSession.MeterValueAtStart).Total / 1000000.0f;

            _chargingSessionRepository.FinishChargingSession(_chargingSession.Id, endTime, endTime - _chargingSession.StartTimeUtc,
                meterValueEnd.Total, consumedKWh, maxSessionPower, ChargingSessionStatus.Finished, reason);

            // As at the start, the IntermediateValue vendor message counts from 0 (the session's
            // energy in Wh); otherwise the meter reading in Wh is sent.
            int meterStop = settings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.IntermediateValue)
                ? (int)(consumedKWh * 1000)
                : (int)(meterValueEnd.Total / 1000);

            _commHandler.SendAsync(new StopTransactionCall {
                Request = new TransactionStoppedRequest {
                    BackendTransactionId = _chargingSession.BackendId ?? 0,
                    IdTag = _chargingSession.IdTag,
                    Timestamp = endTime,
                    MeterStop = meterStop,
                    Reason = ToStopTransactionReason(reason)
                },
                ChargingSessionId = _chargingSession.Id,
                UserIdentificationType = GetUserIdentificationType(_chargingSession.Id)
            });

            _chargingProfilesManager.ChargingStopped(_chargingSession.ConnectorId);

            if (_chargingSession.ReservationId.HasValue)
            {
                _reservationManager.StopSession(_chargingSession.ReservationId.Value);
            }

            _chargingSession.IsActive = false;
            _chargingSession.EndTimeUtc = endTime;
            SavePersistentSessionState();

            _log.Info("ChargingSession {0} stopped: {1}, {2} kWh", _chargingSession.Id, reason, consumedKWh);

            _disconnectTimerId = _timerService.AddTimer(new TimerSpecification {
                Type = TimerType.EvseDisconnectTimeout,
                Description = $"Cable disconnect timeout of EVSE {EvseId}",
                DueTime = settings.Authorization.CableDisconnectTimeout,
                RemoveTimerAfterRing = true
            });

            _beeper.Beep(BeepingMode.ChargingStopped);
        }

        /// <summary>
        /// Reports the session's charging mode and departure time to the central system.
        /// </summary>
        private void SendChargingModeChanged(ChargePointSettings settings)
        {
            if (!_chargingSession.IsActive || !settings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.ZenvibexExtensions))
            {
                return;
            }

            var message = new ChargingModeChanged {
                ConnectorId = _chargingSession.ConnectorId,
                TransactionId = _chargingSession.BackendId,
                ChargingMode = _chargingSession.ChargingMode,
                DepartureTime = _chargingSession.SelectedDepartureTime ?? _chargingSession.ProposedDepartureTime,
                Timestamp = DateTime.UtcNow
            };

            _commHandler.SendAsync(new DataTransferCall {
                Request = new DataTransferRequest {
                    VendorId = "Zenvibex",
                    MessageId = nameof(ChargingModeChanged),
                    Data = JsonHelper.Serialize(message)
                }
            });
        }

        private static Reason ToStopTransactionReason(ChargingSessionStopReason reason)
        {
            switch (reason)
            {
                case ChargingSessionStopReason.Local:
                    return Reason.Local;
                case ChargingSessionStopReason.Remote:
                    return Reason.Remote;
                case ChargingSessionStopReason.EmergencyStopByUser:
                    return Reason.EmergencyStop;
                case ChargingSessionStopReason.RemoteReset:
                    return Reason.HardReset;
                case ChargingSessionStopReason.LocalReboot:
                    return Reason.Reboot;
                case ChargingSessionStopReason.PowerLoss:
                    return Reason.PowerLoss;
                case ChargingSessionStopReason.UnlockCommand:
                    return Reason.UnlockCommand;
                case ChargingSessionStopReason.DeAuthorized:
                    return Reason.DeAuthorized;
                case ChargingSessionStopReason.EVDisconnected:
                case ChargingSessionStopReason.LocalStopUserDisconnectedCableFromCharger:
                    return Reason.EVDisconnected;
                default:
                    return Reason.Other;
            }
        }
    }
}
