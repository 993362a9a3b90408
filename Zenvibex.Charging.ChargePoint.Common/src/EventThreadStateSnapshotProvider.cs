/*
 * A process-wide holder for the latest EventThreadStateSnapshot, where the lock gives each reader
 * the most recently set reference. Get returns null before any Set and after Reset. It returns the
 * stored object itself, so later property changes are seen by every holder.
 */
namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class EventThreadStateSnapshotProvider
    {
        private static readonly object _lockThis = new object();

        static EventThreadStateSnapshot _snapshot = null;

        public static EventThreadStateSnapshot Get()
        {
            lock (_lockThis)
            {
                return _snapshot;
            }
        }

        public static void Set(EventThreadStateSnapshot snapshot)
        {
            lock (_lockThis)
            {
                _snapshot = snapshot;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _snapshot = null;
            }
        }
    }
}
