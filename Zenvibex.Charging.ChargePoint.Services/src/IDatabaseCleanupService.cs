/*
 * Contract for starting and stopping a database cleanup service.
 */
namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface IDatabaseCleanupService
    {
        void Start();
        void Stop();
    }
}
