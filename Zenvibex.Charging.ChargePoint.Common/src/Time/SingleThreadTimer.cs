/*
 * A periodic timer that runs its callback on one dedicated background thread, and nothing runs
 * until SpinUpThread is called. Change sets the period, and TimeInformation turns elapsed time
 * into the wait before the next tick. DoWork sleeps on a wake-up event for that long and runs the
 * callback when the tick is due. Change, ExitThread and Dispose signal the event so the loop
 * recalculates or exits at once. A due time of -1 stops ticking.
 */
using System;
using System.Threading;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Common.Time
{
    public class SingleThreadTimer : IDisposable
    {
        /// <summary>
        /// Tracks the period in milliseconds and a stopwatch for the current cycle, with -1 meaning
        /// disabled. _adjustedPeriodMs is the length of the current cycle, shortened by any overrun
        /// of the previous one so ticks do not drift.
        /// </summary>
        private class TimeInformation
        {
            private readonly IStopwatch _stopwatch;
            private long _dueTimeMs;
            private long _adjustedPeriodMs;
            private bool _hasDueTimeChanged;
            private object _lockThis = new object();

            public TimeInformation(IStopwatch stopwatch)
            {
                _stopwatch = stopwatch;
                _dueTimeMs = -1L;
                _adjustedPeriodMs = -1L;
                _hasDueTimeChanged = false;
            }

            public long DueTimeMs
            {
                get { return _dueTimeMs; }
                // Setting a value restarts the cycle from zero with the full period and marks the
                // change. Setting -1 stops the stopwatch instead.
                set
                {
                    lock (_lockThis)
                    {
                        _dueTimeMs = value;
                        _adjustedPeriodMs = value;
                        _hasDueTimeChanged = true;

                        if (_dueTimeMs == -1)
                        {
                            _stopwatch.Stop();
                        }
                        else
                        {
                            _stopwatch.Reset();
                            _stopwatch.Start();
                        }
                    }
                }
            }

            /// <summary>
            /// Returns whether a new due time was set since the last read, and clears the flag.
            /// </summary>
            public bool HasDueTimeChanged
            {
                get
                {
                    lock (_lockThis)
                    {
                        if (_hasDueTimeChanged)
                        {
                            _hasDueTimeChanged = false;
                            return true;
                        }
                        return false;
                    }
                }
            }
            
            /// <summary>
            /// Returns -1 when disabled, 0 when the tick is due, and otherwise the milliseconds
            /// still to wait. A due tick subtracts its overrun from the next cycle: period 1000 and
            /// elapsed 1030 give a 970 ms cycle, so a later call at elapsed 500 returns 470. An
            /// overrun longer than the period clamps the cycle to 0, so the next call is due at
            /// once.
            /// </summary>
            public int GetNextTick()
            {
                lock (_lockThis)
                {
                    if (_dueTimeMs == -1)                    
                        return -1;

                    var elapsedMs = _stopwatch.ElapsedMilliseconds;

                    if (elapsedMs >= _adjustedPeriodMs)
                    {
                        var delta = elapsedMs - _adjustedPeriodMs;
                        _adjustedPeriodMs = _dueTimeMs - delta;
                        if (_adjustedPeriodMs <= 0)
                            _adjustedPeriodMs = 0;
                        _stopwatch.Reset();
                        _stopwatch.Start();
                        return 0;
                    }
                    return (int)(_adjustedPeriodMs - elapsedMs);
                }
            }
        }

        private readonly string _threadName;

        /// <summary>
        /// Auto-reset, so each Set wakes one wait and is then consumed.
        /// </summary>
        private readonly AutoResetEvent _wakeupHandle = new AutoResetEvent(false);
        private readonly Zenvibex.Charging.Common.IThreadCreator _threadCreator;
        private Action _timerCallback;

        private Zenvibex.Charging.Common.IThreadWrapper _thread;
        /// <summary>
        /// Read and written under _lockThis by both the worker and the control methods.
        /// </summary>
        private bool _exitDoWork;

        private readonly TimeInformation _timeInfo;
        private readonly object _lockThis = new object();
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// A null callback becomes a no-op and a null stopwatch becomes a StopwatchWrapper. The
        /// timer starts disabled, with a due time of -1.
        /// </summary>
        public SingleThreadTimer(string threadName, Zenvibex.Charging.Common.IThreadCreator threadCreator,Action timerCallback = null, IStopwatch stopwatch = null)
        {
            _threadName = threadName;
            _threadCreator = threadCreator;
            if (timerCallback == null)
            {
                timerCallback = () => { };
            }
            _timerCallback = timerCallback;

            if (stopwatch == null)
            {
                stopwatch = new StopwatchWrapper();
            }
            _timeInfo = new TimeInformation(stopwatch);
        }

        public void SpinUpThread()
        { 
            lock (_lockThis)
            {
                // Repeat calls are ignored while a thread exists.
                if (_thread != null) return;
                _log.Info("Spinning up worker thread '{0}'", _threadName);
                _exitDoWork = false;
                
                _thread = _threadCreator.StartBackgroundThread(_threadName, DoWork);
                if (_thread.Name != _threadName) {
                    _log.Warn("Actual thread name for '" + _threadName + "' is " + _thread.Name);
                }
            }
        }

        public void ExitThread()
        {
            lock (_lockThis)
            {
                if (_thread == null) return;
                _log.Info("Exiting worker thread " + _thread.Name);
                // Sets the exit flag under the lock, then wakes the worker so it leaves its wait
                // now instead of at the end of the current period.
                _exitDoWork = true;
                _wakeupHandle.Set();
            }
        }

        public void SetNewCallback(Action timerCallback)
        {
            _timerCallback = timerCallback;
        }

        /// <summary>
        /// Each pass checks for exit, asks GetNextTick, waits if the tick is not due, and checks
        /// for exit again. The callback runs only when the tick was due before any wait. After a
        /// wait, the next pass recalculates, which handles both a timeout and an early wake-up from
        /// Change.
        /// </summary>
        private void DoWork()
        {
            while (true)
            {
                try
                {
                    lock (_lockThis)
                    {
                        if (_exitDoWork) break;
                    }

                    var nextDue = _timeInfo.GetNextTick();
                    if (nextDue != 0)
                    {
                        _sw.Reset();
                        _sw.Start();
                        // Waits 2.5% longer than needed, so 400 ms becomes 410, and after a full
                        // timeout the tick is normally due. A value of -1 gives (int)-1.025 = -1,
                        // an infinite wait that only Set ends.
                        var maxTime = (int)( nextDue * 1.025);
                        _wakeupHandle.WaitOne(maxTime);
                        _sw.Stop();

                    }

                    // Checked again after the wait, so an ExitThread or Dispose during the wait
                    // ends the loop without a final callback.
                    lock (_lockThis)
                    {
                        if (_exitDoWork)
                            break;
                    }

                    if (nextDue == 0)
                    {
                        Action callback;
                        // The callback is copied under the lock and run outside it, so
                        // ChangeCallback never waits for a running callback.
                        lock (_lockThis)
                        {
                            callback = _timerCallback;
                        }

                        // timerRan
                        try
                        {
                            // Callback exceptions are logged and the timer keeps ticking.
                            callback();
                        }
                        catch (Exception exx)
                        {
                            _log.Error(exx, "");
                        }
                    }
                    else
                    {
                        // Reading the property clears the changed flag.
                        var isChanged = _timeInfo.HasDueTimeChanged; 
                    }
                }
                catch (Exception exx)
                {
                    // Any other exception in the pass is logged and the loop continues.
                    _log.Error(exx, "");
                }
            }
        }

        /// <summary>
        /// Takes effect at once: the current cycle restarts at the new period and the worker is
        /// woken to recalculate. -1 ms disables the timer, and zero makes every pass due, so the
        /// callback runs back to back.
        /// </summary>
        public void Change(TimeSpan dueTime)
        {
            _timeInfo.DueTimeMs = (long)dueTime.TotalMilliseconds;
            _log.Debug("Set Due time: {0} ms", _timeInfo.DueTimeMs);
            _wakeupHandle.Set();
        }

        /// <summary>
        /// A null callback is replaced by a no-op so the worker can always invoke it.
        /// </summary>
        public void ChangeCallback(Action callback)
        {
            if (callback == null)
            {
                callback = () => { };
            }
            lock (_lockThis)
            {
                _timerCallback = callback;
            }
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
        }

        ~SingleThreadTimer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs only once, guarded by IsDisposed. It signals the worker to exit, wakes it and
        /// closes the handle, swallowing errors from either step. Only an explicit Dispose
        /// suppresses the finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                _log.Debug("Disposing " + _threadName + " timer");
                try
                {
                    lock (_lockThis)
                    {
                        _exitDoWork = true;
                    }
                    _wakeupHandle.Set();
                    _wakeupHandle.Close();
                }
                catch
                {
                }

                IsDisposed = true;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }

    /// <summary>
    /// The default IStopwatch, a direct pass-through to System.Diagnostics.Stopwatch, used when the
    /// timer's constructor gets no stopwatch.
    /// </summary>
    public class StopwatchWrapper : IStopwatch
    {
        private System.Diagnostics.Stopwatch _stopwatch = new System.Diagnostics.Stopwatch();

        public void Reset()
        {
            _stopwatch.Reset();
        }

        public void Start()
        {
            _stopwatch.Start();
        }

        public void Stop()
        {
            _stopwatch.Stop();
        }

        public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;
    }
}
