/*
 * Stands in for the charge point's handler of requests that arrive from the central system. Each
 * interface method throws a fresh ApplicationException from one private helper, so no status,
 * string or number is ever returned. The class keeps no state, so the order of calls does not
 * matter. The message steers the reader toward injecting a real IChargePointServiceCore or using a
 * websocket-capable central system client.
 */
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6
{
    /// <summary>
    /// This is the default implementation of IChargePointServiceCore. It simply throws an exception whenever a method of the class is called,
    /// because websockets are 2-directional and can't be handled by a client class.
    /// </summary>
    class NullChargePointServiceCore : IChargePointServiceCore
    {
        /// <summary>
        /// Returns a new exception object on each call, and the caller throws it, so the stack
        /// trace names the interface method that was actually hit.
        /// </summary>
        private Exception HelpfulException()
        {
            return new ApplicationException(
                              "Oh no! We got a request from central system, but are unable to process it. " +
                              "Did you forget to inject IChargePointServiceCore? That can happen if you use websockets, " +
                              "but your central system service client (for example, Ocpp16CentralSystemServiceWsClient) " +
                              "doesn't implement IWebsocketsClient.");
        }

        /// <summary>
        /// The status type is never produced; the caller receives the exception instead, so nothing
        /// downstream can act on a cancellation result.
        /// </summary>
        public CancelReservationStatus CancelReservation(CancelReservationParams cancelReservationParams)
        {
            throw HelpfulException();
        }

        public AvailabilityStatus ChangeAvailability(ChangeAvailabilityParams changeAvailabilityParams)
        {
            throw HelpfulException();
        }

        public ConfigurationStatus ChangeConfiguration(string key, string value)
        {
            throw HelpfulException();
        }

        public ClearCacheStatus ClearCache()
        {
            throw HelpfulException();
        }
        public ClearChargingProfileStatus ClearChargingProfile(ClearChargingProfileParams clearChargingProfileParams)
        {
            throw HelpfulException();
        }

        public DataTransferResult DataTransfer(DataTransferParams dataTransferParams)
        {
            throw HelpfulException();
        }

        public GetConfigurationResult GetConfiguration(string[] keys)
        {
            throw HelpfulException();
        }

        /// <summary>
        /// No diagnostics file name is returned, not even null or an empty string, because the
        /// throw happens first.
        /// </summary>
        public string GetDiagnostics(GetDiagnosticsParams getDiagnosticsParams)
        {
            throw HelpfulException();
        }

        public int GetLocalListVersion()
        {
            throw HelpfulException();
        }

        public RemoteStartStopStatus RemoteStartTransaction(RemoteStartTransactionParams remoteStartTransactionParams)
        {
            throw HelpfulException();
        }

        public RemoteStartStopStatus RemoteStopTransaction(RemoteStopTransactionParams remoteStopTransactionParams)
        {
            throw HelpfulException();
        }

        public GetCompositeScheduleResult GetCompositeSchedule(GetCompositeScheduleParams getCompositeScheduleParams)
        {
            throw HelpfulException();
        }

        public ReservationStatus ReserveNow(ReserveNowParams reserveNowParams)
        {
            throw HelpfulException();
        }

        public ResetStatus Reset(ResetParams resetParams)
        {
            throw HelpfulException();
        }

        public UpdateStatus SendLocalList(SendLocalListParams sendLocalListParams)
        {
            throw HelpfulException();
        }

        public ChargingProfileStatus SetChargingProfile(SetChargingProfileParams setChargingProfileParams)
        {
            throw HelpfulException();
        }

        public TriggerMessageStatus TriggerMessage(TriggerMessageParams triggerMessageParams)
        {
            throw HelpfulException();
        }

        public UnlockStatus UnlockConnector(UnlockConnectorParams unlockConnectorParams)
        {
            throw HelpfulException();
        }

        /// <summary>
        /// Although there is no result to return, the call still throws, so a firmware update
        /// request fails loudly instead of silently doing nothing.
        /// </summary>
        public void UpdateFirmware(UpdateFirmwareParams updateFirmwareParams)
        {
            throw HelpfulException();
        }
    }
}
