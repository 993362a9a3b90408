/*
 * A bounded, thread-safe producer/consumer queue of events. Producers call Enqueue, which blocks
 * once 16 items are waiting, and a consumer takes items in FIFO order with WaitForEvent. Cancel
 * makes a blocked consumer return an empty Option instead of an event. Each instance gets its own
 * numbered logger, and with debug logging on, every enqueue logs the ids still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using LoggerFactory = Zenvibex.Charging.Common.Logging.LoggerFactory;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public class EventQueue<T> : IEventQueue<T>, IDisposable
        where T: IEvent
    {
        /// <summary>
        /// This field is static in a generic class, so each closed type counts separately; the
        /// first EventQueue&lt;X&gt; logs as "EventQueue&lt;X&gt; 1".
        /// </summary>
        private static volatile int _objectCount;

        public bool Cancelled => _cancellationTokenSource.IsCancellationRequested;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Capacity 16: Add blocks the producer while 16 items are queued, until a consumer takes
        /// one.
        /// </summary>
        private readonly BlockingCollection<T> _queue = new BlockingCollection<T>(new ConcurrentQueue<T>(), 16);
        private readonly ILogger _log;
        private readonly bool _shouldLogOnEnqueue;

        /// <summary>
        /// Protected, so queues are created through subclasses.
        /// </summary>
        protected EventQueue(bool shouldLogOnEnqueue = true)
        {
            var objectCount = Interlocked.Increment(ref _objectCount);

            _shouldLogOnEnqueue = shouldLogOnEnqueue;
            _log = LoggerFactory.CreateLogger($"EventQueue<{typeof(T).Name}> {objectCount}");
        }

        public void Dispose()
        {
            _queue.Dispose();
            _cancellationTokenSource.Dispose();
        }

        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Returns a copy in queue order, and the items stay queued.
        /// </summary>
        public T[] ToArray()
        {
            return _queue.ToArray();
        }
        
        public void Enqueue(T item)
        {
            try
            {
                _queue.Add(item);

                // The level check comes first so the id list is only built when debug output would
                // be written.
                if (_shouldLogOnEnqueue && LoggingLevel.Debug <= _log.LoggingLevel)
                {
                    var eventIds = GetEventIds();
                    _log.Debug("Added event: {0}\nCurrent event ids: {1}", item, eventIds);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public Option<T> WaitForEvent(int timeoutMs)
        {
            try
            {
                // Returns empty both on timeout and after Cancel. A timeoutMs of -1 waits without
                // limit, as with BlockingCollection.TryTake.
                return _queue.TryTake(out var ev, timeoutMs, _cancellationTokenSource.Token) ? ev : Option<T>.None;
            }
            catch (OperationCanceledException)
            {
                return Option<T>.None;
            }
        }

        public Option<T> WaitForEvent()
        {
            try
            {
                // Blocks until an event arrives or Cancel is called.
                return _queue.Take(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                return Option<T>.None;
            }
        }

        /// <summary>
        /// Joins the queued event ids with spaces, or returns "none" for an empty queue; ids 4 and
        /// 7 give "4 7".
        /// </summary>
        private string GetEventIds()
        {
            var array = _queue.ToArray();
            var str = new StringBuilder(255);
            if (0 == array.Length)
            {
                str.Append("none");
            }
            else
            {
                str.AppendJoin(" ", array.Select(e => e.EventId));
            }
            return str.ToString();
        }
    }
}
