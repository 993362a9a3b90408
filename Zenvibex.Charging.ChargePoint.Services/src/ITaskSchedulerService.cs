namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// Provides task scheduling. Ensures tasks will be performed even over network and application restarts.
    /// </summary>
    public interface ITaskSchedulerService
    {
        /// <summary>
        /// Schedule a task for processing.
        /// </summary>
        void Schedule(ScheduledTask task);

        /// <summary>
        /// Start task scheduler.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop task scheduler.
        /// </summary>
        void Stop();
    }
}
