using System;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    /// <summary>
    /// Base of everything put on the event thread's queue. Each event gets the next id when it is
    /// created, so the queue log can tell events apart.
    /// </summary>
    public class InternalEvent : IEvent
    {
        private static int _lastEventId;

        public int EventId { get; set; }

        public InternalEvent()
        {
            EventId = Interlocked.Increment(ref _lastEventId);
        }

        public override string ToString()
        {
            return $"{GetType().Name} #{EventId}";
        }

        public string Serialize()
        {
            return JsonHelper.Serialize(this);
        }
    }

    /// <summary>
    /// An event that another thread puts on the queue and then waits for: the event thread answers
    /// it with TaskFinished. Only the first answer counts; an answer after the waiter has disposed
    /// the task is dropped.
    /// </summary>
    public abstract class TaskInternalEvent<TResult> : InternalEvent, IDisposable
    {
        private readonly object _lock = new object();
        private readonly ManualResetEventSlim _finished = new ManualResetEventSlim(false);
        private bool _disposed;

        public TaskInternalEventStatus Status { get; private set; } = TaskInternalEventStatus.Running;

        public TResult Result { get; private set; }

        public Exception Exception { get; private set; }

        protected TaskInternalEvent()
        {
        }

        protected TaskInternalEvent(TResult initialResult)
        {
            Result = initialResult;
        }

        /// <summary>
        /// Finishes the task keeping the result it already holds.
        /// </summary>
        public void TaskFinished()
        {
            Finish(Result, null);
        }

        public void TaskFinished(TResult result, Exception exception = null)
        {
            Finish(result, exception);
        }

        private void Finish(TResult result, Exception exception)
        {
            lock (_lock)
            {
                if (Status != TaskInternalEventStatus.Running)
                {
                    return;
                }

                Result = result;
                Exception = exception;
                Status = exception == null ? TaskInternalEventStatus.Completed : TaskInternalEventStatus.Exception;

                if (!_disposed)
                {
                    _finished.Set();
                }
            }
        }

        /// <summary>
        /// True when the task was finished within the given time (-1 waits without limit).
        /// </summary>
        public bool WaitForTaskToComplete(int timeoutMs)
        {
            ManualResetEventSlim finished;
            lock (_lock)
            {
                if (_disposed || Status != TaskInternalEventStatus.Running)
                {
                    return Status != TaskInternalEventStatus.Running && Status != TaskInternalEventStatus.Aborted;
                }

                finished = _finished;
            }

            return finished.Wait(timeoutMs) && Status != TaskInternalEventStatus.Aborted;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                if (Status == TaskInternalEventStatus.Running)
                {
                    Status = TaskInternalEventStatus.Aborted;
                }

                // Wakes a waiter on another thread before the handle goes away.
                _finished.Set();
            }
        }
    }
}
