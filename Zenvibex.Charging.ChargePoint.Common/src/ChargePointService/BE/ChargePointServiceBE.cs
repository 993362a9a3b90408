/*
 * Enumerations of status codes and request options for the charge point service.
 * IChargePointServiceCore returns many of them as operation results. None of them sets explicit
 * values, so each member's integer is its position, counted from 0.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
    /// <summary>
    /// AuthorizationStatus runs from Accepted at 0 to ConcurrentTx at 4. Inserting or reordering a
    /// member would shift the value of every later member.
    /// </summary>
    public enum AuthorizationStatus
    {
        Accepted,
        Blocked,
        Expired,
        Invalid,
        ConcurrentTx
    }
    
    /// <summary>
    /// ChangeAvailability returns this. Scheduled is a third outcome besides Accepted and Rejected.
    /// </summary>
    public enum AvailabilityStatus
    {
        Accepted,
        Rejected,
        Scheduled
    }

    public enum AvailabilityType
    {
        Inoperative,
        InoperativeUntilRestart,
        Operative
    }

    /// <summary>
    /// CancelReservation returns this.
    /// </summary>
    public enum CancelReservationStatus
    {
        Accepted,
        Rejected
    }

    public enum ChargingProfileStatus
    {
        Accepted,
        Rejected,
        NotSupported,
        InvalidSchedule
    }
    public enum ClearCacheStatus
    {
        Accepted,
        Rejected
    }

    public enum ClearChargingProfileStatus
    {
        Accepted,
        Unknown
    }

    /// <summary>
    /// ChangeConfiguration returns this. Its six outcomes separate plain rejection from read-only
    /// keys, bad format and a required reboot.
    /// </summary>
    public enum ConfigurationStatus
    {
        Accepted,
        Rejected,
        RebootRequired,
        NotSupported,
        ReadOnly,
        InvalidFormat
    }

    public enum DataTransferStatus
    {
        Accepted,
        Rejected,
        UnknownMessageId,
        UnknownVendorId
    }

    public enum GetCompositeScheduleStatus
    {
        Accepted,
        Rejected
    }

    public enum MessageTrigger
    {
        BootNotification,
        DiagnosticsStatusNotification,
        FirmwareStatusNotification,
        Heartbeat,
        MeterValues,
        StatusNotification
    }

    /// <summary>
    /// RemoteStartTransaction and RemoteStopTransaction both return this one type.
    /// </summary>
    public enum RemoteStartStopStatus
    {
        Accepted,
        Rejected
    }

    /// <summary>
    /// ReserveNow returns this.
    /// </summary>
    public enum ReservationStatus
    {
        Accepted,
        Faulted,
        Occupied,
        Rejected,
        Unavailable,
        Invalid
    }

    public enum ResetStatus
    {
        Accepted,
        Rejected
    }

    public enum ResetType
    {
        Hard,
        Soft
    }

    public enum TriggerMessageStatus
    {
        Accepted,
        Rejected,
        /// <summary>
        /// The trailing comma after NotImplemented is legal C# and adds no member.
        /// </summary>
        NotImplemented,
    }

    public enum UnlockStatus
    {
        Unlocked,
        UnlockFailed,
        NotSupported
    }

    /// <summary>
    /// SendLocalList returns this.
    /// </summary>
    public enum UpdateStatus
    {
        Accepted,
        Failed,
        NotSupported,
        VersionMismatch
    }

    public enum UpdateType
    {
        Differential,
        Full
    }
}
