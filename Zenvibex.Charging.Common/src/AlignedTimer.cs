using System;
using System.Threading;

using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// Runs an action at UTC instants that are whole multiples of a period, e.g. with a 15 minute
    /// period at 00:00, 00:15, 00:30, whatever time Start was called.
    /// </summary>
    public class AlignedTimer : IDisposable
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly Timer _timer;
        private readonly Action<DateTime> _action;

        private TimeSpan _period;
        private DateTime _next;

        private bool _isDisposed = false;

        private bool _isRunning = false;

        private readonly object _nextAndPeriodLock = new object();

        public AlignedTimer(Action<DateTime> action)
        {
            _timer = new Timer(OnElapsed);
            _action = action;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                _timer.Dispose();
            }

            _isDisposed = true;
        }

        public void Start(TimeSpan period)
        {
            lock (this._nextAndPeriodLock)
            {
                var now = DateTime.UtcNow;
                _period = period;
                // If now already sits exactly on a multiple, AlignedUp returns now and the first
                // tick fires immediately.
                _next = now.AlignedUp(_period);
                _isRunning = true;

                // One-shot due time with period zero; OnElapsed re-arms the timer itself so each
                // tick is recomputed from the clock rather than drifting.
                _timer.Change(_next - now, TimeSpan.Zero);
            }
        }

        public void Stop()
        {
            lock (this._nextAndPeriodLock)
            {
                _isRunning = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void OnElapsed(object state)
        {
            try
            {
                lock (this._nextAndPeriodLock)
                {
                    // DateTime.UtcNow can jump back and forth
                    // Therefore, the expression below uses >= instead of ==

                    var now = DateTime.UtcNow;
                    try
                    {
                        if (now >= this._next)
                        {
                            var reference = this._next;
                            // AlignNext is used so the next tick is strictly after now; after a
                            // long stall missed slots are skipped, not replayed.
                            this._next = now.AlignNext(this._period);
                            // The action receives the scheduled slot time, not the actual firing
                            // time, and runs while the lock is held, so Start and Stop block until
                            // it returns.
                            _action(reference);
                        }
                    }
                    finally
                    {
                        // Re-armed in finally so an exception from the action does not stop the
                        // timer; once Stop has run it is left disarmed.
                        if (_isRunning)
                        {
                            _timer.Change(_next - now, TimeSpan.Zero);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Exception in AlignedTimer");
            }
        }
    }
}
