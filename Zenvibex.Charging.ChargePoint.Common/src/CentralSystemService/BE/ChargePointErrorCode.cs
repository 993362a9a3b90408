/*
 * Error codes carried in StatusNotificationRequest.ErrorCode. NoError sits among them in
 * alphabetical order, so its value is 6, not 0, and default(ChargePointErrorCode) is
 * ConnectorLockFailure.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum ChargePointErrorCode
    {
        ConnectorLockFailure,
        EVCommunicationError,
        GroundFailure,
        HighTemperature,
        InternalError,
        LocalListConflict,
        NoError,
        OtherError,
        OverCurrentFailure,
        OverVoltage,
        PowerMeterFailure,
        PowerSwitchFailure,
        ReaderFailure,
        ResetFailure,
        UnderVoltage,
        WeakSignal
    }
}
