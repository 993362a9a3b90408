/*
 * Contract for running actions on the thread pool or on a named background thread.
 */
using System;

namespace Zenvibex.Charging.Common
{
    public interface IThreadCreator
    {
        int QueueOnThreadPool(string actionDescription, Action action);
        IThreadWrapper StartBackgroundThread(string threadName, Action action);
    }
}
