/*
 * Carries a single firmware status value back to the web client.
 */
namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class FirmwareUpdateStatusResponse
    {
        public Common.CentralSystemService.BE.FirmwareStatus status;
    }
}
