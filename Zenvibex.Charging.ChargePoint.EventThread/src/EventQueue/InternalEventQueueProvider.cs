/*
 * Holds one lazily created, process-wide internal event queue and registers it with
 * InternalEventQueueAccessProvider when it is first created. Tests can replace the instance or
 * clear it so that the next call creates a fresh queue.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    
    public static class InternalEventQueueProvider
    {
        private static IInternalEventQueue _instance = null;
        /// <summary>
        /// Double-checked locking means only the first caller creates and registers the queue;
        /// later calls return it without taking the lock.
        /// </summary>
        internal static IInternalEventQueue GetQueue()
        {
            if (_instance == null)
            {
                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        _instance = new InternalEventQueue();
                        InternalEventQueueAccessProvider.Set(_instance);
                    }
                }
            }

            return _instance;
        }

        private static readonly object _lockThis = new Object();//lock helper

        public static IInternalEventQueueAccess GetQueueAccess()
        {
            return GetQueue();
        }

        internal static void SetForTest(IInternalEventQueue eventQueue)
        {
            // A test queue set here is not registered with InternalEventQueueAccessProvider, and
            // no lock is taken.
            _instance = eventQueue;
        }

        internal static void Reset()
        {
            // The next GetQueue builds and registers a new queue; the old instance is not stopped
            // or disposed here.
            _instance = null;//start fresh
        }
    }

}
