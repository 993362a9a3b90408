/*
 * An InternalEvent queue built on the generic EventQueue that exposes its wait, cancel and
 * cancelled state through the internal queue interfaces, and gives each instance its own numbered
 * logger.
 */
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    internal class InternalEventQueue : EventQueue<InternalEvent>,IInternalEventQueue,IInternalEventQueueAccess
    {
        private static volatile int _objectCount;
        private readonly ILogger _log;

        internal InternalEventQueue() : base(true)//block at quit
        {
            // The atomic increment gives each instance a distinct number, so the second queue logs
            // as "InternalEventQueue 2".
            var objNumber = Interlocked.Increment(ref _objectCount);
            _log = LoggerFactory.CreateLogger(this.GetType().Name + " " + objNumber);
        }

        public void Stop()
        {
            _log.Debug("Stop called");

            // Stop only cancels the queue; disposing it is left to Dispose.
            Cancel();
        }

        bool IInternalEventQueue.Cancelled => Cancelled;

        Option<InternalEvent> IInternalEventQueue.WaitForEvent(int ms)
        {
            return base.WaitForEvent(ms);
        }
    }
}
