using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    /// <summary>
    /// Interface to provide timer services to all subscribers of ChargePoint
    /// </summary>
    internal interface ITimerService
    {
        /// <summary>
        /// Returns the id carried by this timer's ring events. Subscribers compare that id to
        /// recognise their own timers.
        /// </summary>
        int AddTimer(TimerSpecification timerSpec);
        void RemoveTimer(int timerId);
        /// <summary>
        /// Removes every timer, including those of other subscribers.
        /// </summary>
        void RemoveAllTimers();
    }
}
