/*
 * Declares the entry points through which central-system commands reach the charge point, one
 * request and response method per OCPP 1.6 command, for SOAP and OCPP-J alike. The core service is
 * supplied separately through InjectChargePointServiceCore instead of a constructor parameter.
 */
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6
{
    /// <summary>
    /// The 19 OCPP 1.6 commands a central system sends to the charge point, over SOAP or OCPP-J.
    /// </summary>
    public interface IOcpp16ChargePointServiceAdapter
    {
        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);

        CancelReservationResponse CancelReservation(CancelReservationRequest request);
        ChangeAvailabilityResponse ChangeAvailability(ChangeAvailabilityRequest request);
        ChangeConfigurationResponse ChangeConfiguration(ChangeConfigurationRequest request);
        ClearCacheResponse ClearCache(ClearCacheRequest request);
        ClearChargingProfileResponse ClearChargingProfile(ClearChargingProfileRequest request);
        /// <summary>
        /// The ...2 types keep this central-system-to-charge-point DataTransfer apart from the
        /// DataTransferRequest and DataTransferResponse that IOcpp16CentralSystemService uses for
        /// the opposite direction.
        /// </summary>
        DataTransferResponse2 DataTransfer(DataTransferRequest2 request);
        GetCompositeScheduleResponse GetCompositeSchedule(GetCompositeScheduleRequest request);
        GetConfigurationResponse GetConfiguration(GetConfigurationRequest request);
        GetDiagnosticsResponse GetDiagnostics(GetDiagnosticsRequest request);
        GetLocalListVersionResponse GetLocalListVersion(GetLocalListVersionRequest request);
        RemoteStartTransactionResponse RemoteStartTransaction(RemoteStartTransactionRequest request);
        RemoteStopTransactionResponse RemoteStopTransaction(RemoteStopTransactionRequest request);
        ReserveNowResponse ReserveNow(ReserveNowRequest request);
        ResetResponse Reset(ResetRequest request);
        SendLocalListResponse SendLocalList(SendLocalListRequest request);
        SetChargingProfileResponse SetChargingProfile(SetChargingProfileRequest request);
        TriggerMessageResponse TriggerMessage(TriggerMessageRequest request);
        UnlockConnectorResponse UnlockConnector(UnlockConnectorRequest request);
        UpdateFirmwareResponse UpdateFirmware(UpdateFirmwareRequest request);
    }
}
