/*
 * Start/stop contract implemented by the per-connector ChargingScheduleAlertService.
 */
namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    internal interface IChargingScheduleAlertService
    {
        void Start();
        void Stop();
    }
}
