/*
 * Accepts ScheduledTask items; started and stopped like the other services.
 */
namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface ITaskSchedulerService
    {
        void Schedule(ScheduledTask task);

        void Start();
        void Stop();
    }
}
