/*
 * Wraps a Thread to join it with logging. Join returns true at once when called from that thread
 * or when the thread has ended, otherwise waits up to timeoutMs; the parameterless Join passes
 * Timeout.Infinite and waits without limit.
 */
using System.Linq;
using System.Threading;

using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common
{
    public class ThreadWrapper : IThreadWrapper
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly Thread _thread;

        public ThreadWrapper(Thread thread)
        {
            _thread = thread;
        }

        public string Name => _thread.Name;

        public bool Join(int timeoutMs)
        {
            // Joining the calling thread would never return.
            if (Thread.CurrentThread == _thread)
            {
                // No need to join since we're in the same thread.
                _log.Info("No need to join thread {0}. The code is already running on this thread.", _thread.Name);
                return true;
            }

            if (!_thread.IsAlive)
            {
                _log.Debug("Thread {0} has finished.", _thread.Name);
                return true;
            }

            var finished = _thread.Join(timeoutMs);

            if (!finished)
            {
                // The state is logged as a number and as flag names; Background plus WaitSleepJoin
                // logs 36 and "Background, WaitSleepJoin".
                _log.Warn("Thread {0} didn't terminate after {1} ms wait. It is in state {2}: {3}.", _thread.Name, timeoutMs, (int)_thread.ThreadState, this.GetThreadStateDescription());
            }

            return finished;
        }

        public void Join()
        {
            Join(Timeout.Infinite);
        }

        private string GetThreadStateDescription()
        {
            // Running is zero and no single bit, so it yields an empty description.
            var selectedFlags = this._thread.ThreadState.GetIndividualFlags().Select(f => f.ToString()).ToArray();
            return string.Join(", ", selectedFlags);
        }

    }
}
