/*
 * Wraps Monitor so a using block releases the lock when it ends. TryLock holds no object when
 * acquisition fails; check Locked before relying on it.
 */
using System;
using System.Threading;

namespace Zenvibex.Charging.Common
{
    public struct LockGuard : IDisposable
    {
        private readonly object _lock;

        public bool Locked => _lock !=null;

        private LockGuard(object o)
        {
            _lock = o;
        }

        public void Dispose()
        {
            // Exits only when the lock was taken, so disposing a failed TryLock does nothing.
            if (_lock != null) Monitor.Exit(_lock);
        }

        public static LockGuard Lock(object o)
        {
            // Blocks until the monitor is acquired.
            Monitor.Enter(o);
            return new LockGuard(o);
        }

        public static LockGuard TryLock(object o) => new LockGuard(Monitor.TryEnter(o) ? o : null);

        public static LockGuard TryLock(object o, TimeSpan timeout) => new LockGuard(Monitor.TryEnter(o, timeout) ? o : null);

        public static LockGuard TryLock(object o, int millisecondsTimeout) => new LockGuard(Monitor.TryEnter(o, millisecondsTimeout) ? o : null);

    }
}
