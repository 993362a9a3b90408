/*
 * A lock-guarded static slot for the internal event queue access object. Get returns null until
 * Set is called and again after Reset, so callers that enqueue through it depend on Set having run
 * first.
 */
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class InternalEventQueueAccessProvider
    {
        private static readonly object _lockThis = new object();
        private static IInternalEventQueueAccess _instance;

        public static IInternalEventQueueAccess Get()
        {
            lock (_lockThis)
            {
                return _instance;
            }
        }

        public static void Set(IInternalEventQueueAccess queueAccess)
        {
            lock (_lockThis)
            {
                _instance = queueAccess;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }

    }
}
