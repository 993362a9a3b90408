/*
 * Six task kinds: firmware download, four trigger kinds (boot, diagnostics, firmware status,
 * heartbeat), and cancelling expired reservations.
 */
namespace Zenvibex.Charging.ChargePoint.Services
{
    public enum ScheduledTaskType
    {
        FirmwareDownload,
        TriggerBootNotification,
        TriggerDiagnosticsNotification,
        TriggerFirmwareStatusNotification,
        TriggerHeartbeat,
        CancelExpiredReservations,
    }
}
