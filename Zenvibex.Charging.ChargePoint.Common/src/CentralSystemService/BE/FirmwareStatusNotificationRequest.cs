/*
 * Request carrying only the current firmware status.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class FirmwareStatusNotificationRequest
    {
        public FirmwareStatus Status;
    }
}
