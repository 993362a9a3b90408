/*
 * Contract for starting and stopping a session synchronization service.
 */
namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal interface ISessionSyncService
    {
        void Start();
        void Stop();
    }
}
