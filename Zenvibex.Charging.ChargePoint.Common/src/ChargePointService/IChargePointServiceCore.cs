/*
 * The operations a charge point service carries out, each taking a parameter object or plain
 * values. Most return one of the status enumerations from the BE namespace. DataTransfer,
 * GetConfiguration and GetCompositeSchedule return result objects instead. GetDiagnostics returns
 * a string, and GetLocalListVersion returns an int.
 */
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService
{
    public interface IChargePointServiceCore
    {
        CancelReservationStatus CancelReservation(CancelReservationParams cancelReservationParams);
        AvailabilityStatus ChangeAvailability(ChangeAvailabilityParams changeAvailabilityParams);
        /// <summary>
        /// Unlike most members, this one takes the key and value as two strings rather than a
        /// parameter object.
        /// </summary>
        ConfigurationStatus ChangeConfiguration(string key, string value);
        ClearCacheStatus ClearCache();
        ClearChargingProfileStatus ClearChargingProfile(ClearChargingProfileParams clearChargingProfileParams);
        DataTransferResult DataTransfer(DataTransferParams dataTransferParams);
        GetConfigurationResult GetConfiguration(string[] keys);
        string GetDiagnostics(GetDiagnosticsParams getDiagnosticsParams);
        int GetLocalListVersion();
        /// <summary>
        /// Start and stop share RemoteStartStopStatus, so a result alone does not tell which
        /// request produced it.
        /// </summary>
        RemoteStartStopStatus RemoteStartTransaction(RemoteStartTransactionParams remoteStartTransactionParams);
        RemoteStartStopStatus RemoteStopTransaction(RemoteStopTransactionParams remoteStopTransactionParams);
        GetCompositeScheduleResult GetCompositeSchedule(GetCompositeScheduleParams getCompositeScheduleParams);
        ReservationStatus ReserveNow(ReserveNowParams reserveNowParams);
        ResetStatus Reset(ResetParams resetParams);
        UpdateStatus SendLocalList(SendLocalListParams sendLocalListParams);
        ChargingProfileStatus SetChargingProfile(SetChargingProfileParams setChargingProfileParams);
        TriggerMessageStatus TriggerMessage(TriggerMessageParams triggerMessageParams);
        UnlockStatus UnlockConnector(UnlockConnectorParams unlockConnectorParams);
        /// <summary>
        /// This returns void, so the caller gets no status from this call.
        /// </summary>
        void UpdateFirmware(UpdateFirmwareParams updateFirmwareParams);
    }
}
