/*
 * Diagnostics upload states carried by DiagnosticsStatusNotificationRequest; the default is Idle.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum DiagnosticsStatus
    {
        Idle,
        Uploaded,
        UploadFailed,
        Uploading
    }
}
