/*
 * Runs work off the calling thread in one of two ways: queued on the thread pool under a
 * sequential action id used in log lines, or on a dedicated, named background thread. Both paths
 * wrap the action so its exceptions are logged instead of leaving the pool task or thread. Action
 * ids and thread-name counters are static, shared by every ThreadCreator instance and guarded by
 * locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common
{
  [ExcludeFromCodeCoverage]
  public class ThreadCreator : IThreadCreator
  {
    private static readonly ILogger _log          = LoggerFactory.CreateLogger();
    /// <summary>
    /// Counts repeat requests per base name; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, int> _threadNameUsage = new Dictionary<string, int>(20);
    private static          int                     _lastActionId    = 0;

    private static readonly object _lockLastActionId = new object();
    
    private static int GetNewActionId()
    {
      lock (_lockLastActionId)
      {
        // Returns the value before the increment, so the first action gets id 0.
        return _lastActionId++;
      }
    }

    public int QueueOnThreadPool(string actionDescription, Action action)
    {
      var          actionId               = GetNewActionId();
      var          delayBeforeExecution      = new System.Diagnostics.Stopwatch();
      _log.Verbose("Enqueuing action #{0} - {1} on thread pool", actionId, actionDescription);
      // The stopwatch starts before Task.Run, so the measured delay includes the wait in the pool
      // queue; 500 ms or more is logged as a warning.
      delayBeforeExecution.Start();

      Task.Run(() =>
      {
        try
        {
          var  delay    = delayBeforeExecution.ElapsedMilliseconds;
          var  logDelay = delay >= 500;
          if(logDelay)
          {
            _log.Warn("LONG DELAY! About to start action #{0} - {1}. Delay: {2} ms", actionId, actionDescription, delay);
          }
          else
          {
            _log.Debug("About to start action #{0} - {1}. Delay: {2} ms", actionId, actionDescription, delay);
          }
          
          action();
        }
        catch (Exception e)
        {
          // The logger is guarded too, so a failing log call cannot throw out of the pool task.
          try
          {
            _log.Error(e, "Exception while executing action #{0} - {1}", actionId, actionDescription);
          }
          catch
          {
            // ignored
          }
        }
        finally
        {
          try
          {
            _log.Verbose("Finished executing action #{0} - {1}", actionId, actionDescription);
          }
          catch
          {
            // ignored
          }
        }
      });

      // Returned at once, before the action runs; it only ties together the log lines and gives no
      // way to wait for the action.
      return actionId;
    }

    public IThreadWrapper StartBackgroundThread(string threadName, Action action)
    {
      var uniqueThreadName       = GetUniqueThreadName(threadName);
      var thread = new Thread(() =>
      {
        ILogger logger = null;
        try
        {
          // The logger is created inside the thread, so if CreateLogger itself throws, logger is
          // still null and that exception goes unlogged.
          logger = LoggerFactory.CreateLogger(uniqueThreadName);
          action();
        }
        catch (Exception e)
        {
          try
          {
            logger?.Error(e, "Exception on background thread " + uniqueThreadName);
          }
          catch
          {
            // ignored
          }
        }
      })
      {
        // As a background thread it does not keep the process alive when the foreground threads
        // end.
        Name = uniqueThreadName,
        IsBackground = true
      };
      thread.Start();
      return new ThreadWrapper(thread);
    }

    private static string GetUniqueThreadName(string threadName)
    {
      lock (_threadNameUsage)
      {
        if (!_threadNameUsage.ContainsKey(threadName))
        {
          _threadNameUsage.Add(threadName, 0);
        }
        else
        {
          _threadNameUsage[threadName]++;
          // Three requests for "Worker" give "Worker", "Worker 1" and "Worker 2".
          threadName +=  " "+ _threadNameUsage[threadName];
        }
      }

      return threadName;
    }
  }
}
