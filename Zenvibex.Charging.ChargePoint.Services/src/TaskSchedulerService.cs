/*
 * Runs persisted, time-ordered tasks on a background loop. Schedule inserts a task, keeps the list
 * sorted by Time and saves the whole list through ITaskStore. The loop started by Start first
 * loads the saved list. Then, about every four seconds, it takes the due front of the list, runs
 * each task outside the lock, and afterwards removes the task and saves the list. Handlers call
 * the comm handler, diagnostics, firmware and reservation services, and a failed firmware download
 * reschedules itself through Schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.FirmwareUpdate;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class TaskSchedulerService : ITaskSchedulerService
    {
        private const Int32 UpdateIntervalMs = 4011;
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly List<ScheduledTask> _tasks = new List<ScheduledTask>();
        private readonly object _tasksLock = new object();
        private readonly ICommHandler _commHandler;
        private readonly IDiagnosticsUploadService _diagnosticsUploadService;
        private readonly IFirmwareStatusUpdater _firmwareStatusUpdater;
        private readonly IReservationManager _reservationManager;
        private readonly ITaskStore _taskStore;
        CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public TaskSchedulerService(ICommHandler commHandler, IDiagnosticsUploadService diagnosticsUploadService,
            IFirmwareStatusUpdater firmwareStatusUpdater, IReservationManager reservationManager, ITaskStore taskStore)
        {
            _commHandler = commHandler;
            _diagnosticsUploadService = diagnosticsUploadService;
            _firmwareStatusUpdater = firmwareStatusUpdater;
            _reservationManager = reservationManager;
            _taskStore = taskStore;
        }

        public void Schedule(ScheduledTask task)
        {
            lock (_tasksLock) {
                _tasks.Add(task);
                // The list must stay ascending by Time because the loop's TakeWhile stops at the
                // first task not yet due.
                _tasks.Sort((a, b) => a.Time < b.Time ? -1 : a.Time == b.Time ? 0 : 1);
                // Saving on every change lets the pending list survive an application restart.
                _taskStore.Save(_tasks);
            }
        }

        public void Start()
        {
            Task.Factory.StartNew(ThreadMain, _cancellationTokenSource.Token);
        }

        public void Stop()
        {
            // Cancelling wakes the loop's WaitOne at once, so the loop exits without waiting out
            // the interval; a handler already running is not interrupted unless it throws
            // OperationCanceledException.
            _cancellationTokenSource.Cancel();
        }

        private void ThreadMain()
        {
            lock (_tasksLock) {
                _taskStore.Load(_tasks);
            }

            while (!_cancellationTokenSource.Token.IsCancellationRequested) {
                try {
                    // The wait doubles as the polling period, so a task may run up to about 4 s
                    // after its Time.
                    _cancellationTokenSource.Token.WaitHandle.WaitOne(UpdateIntervalMs);
                    var now = DateTime.UtcNow;

                    var tasksToProcess = new List<ScheduledTask>();
                    lock (_tasksLock) {
                        // Example: with task times 10:00, 10:01 and 10:05 and now 10:02, the first
                        // two are copied out. The lock is released before they run, so other
                        // threads can call Schedule meanwhile.
                        tasksToProcess.AddRange(_tasks.TakeWhile(task => task.Time <= now));
                    }

                    foreach (var task in tasksToProcess) {
                        try {
                            HandleTask(task);
                        }
                        catch (OperationCanceledException) when (_cancellationTokenSource.Token.IsCancellationRequested) {
                            // Only a cancellation seen while the token is cancelled ends the loop;
                            // any other exception from a handler is logged and the loop moves to
                            // the next task.
                            return;
                        }
                        catch (Exception ex) {
                            _log.Error(ex, "Failed to execute {0} task", task == null ? "" : task.Type.ToString());
                        }
                        finally {
                            // The task is removed whether it succeeded or threw, so the loop never
                            // retries it; only DownloadFirmware schedules a new attempt itself.
                            lock (_tasksLock) {
                                _tasks.Remove(task);
                                _taskStore.Save(_tasks);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) {
                    return;
                }
                catch (Exception ex) {
                    _log.Error(ex, "");
                }
            }
        }

        private void HandleTask(ScheduledTask task)
        {
            switch (task.Type) {
                case ScheduledTaskType.FirmwareDownload:
                    DownloadFirmware(task);
                    break;
                case ScheduledTaskType.TriggerBootNotification:
                    TriggerBootNotification();
                    break;
                case ScheduledTaskType.TriggerDiagnosticsNotification:
                    TriggerDiagnosticNotification();
                    break;
                case ScheduledTaskType.TriggerFirmwareStatusNotification:
                    TriggerFirmwareStatusNotification();
                    break;
                case ScheduledTaskType.TriggerHeartbeat:
                    TriggerHeartbeat();
                    break;
                case ScheduledTaskType.CancelExpiredReservations:
                    CancelExpiredReservations(task);
                    break;
                default:
                    _log.Error("Unexpected task type: {0}", task.Type);
                    break;
            }
        }

        private void DownloadFirmware(ScheduledTask task)
        {
            var result = FirmwareDownloaderFactory.Create().DownloadFirmware(task.Location);

            // Each failed attempt schedules a new task with one fewer retry, RetryInterval after
            // the current time. With the defaults of 3 retries and 120 s, a download is tried
            // three times, two minutes apart, and is abandoned when the failing task has
            // RetriesLeft 1.
            if (result == DownloadFirmwareResult.Success) {
                FirmwareDownloader.DelayedRestart();
            }
            else {
                // Retry
                if (task.RetriesLeft <= 1) {
                    _log.Warn("Given up trying to download firmware from {0}", task.Location);
                    return;
                }

                // schedule for retry after a delay
                _log.Error("Firmware download from {0} failed, retry #{1} in {2}, ", task.Location, task.RetriesLeft,
                    task.RetryInterval);
                Schedule(new ScheduledTask()
                {
                    Location = task.Location,
                    RetriesLeft = task.RetriesLeft - 1,
                    RetryInterval = task.RetryInterval,
                    Time = DateTime.UtcNow + task.RetryInterval,
                    Type = task.Type
                });
            }
        }

        private void TriggerBootNotification()
        {
            _commHandler.SendBootNotification();
        }

        private void TriggerDiagnosticNotification()
        {
            _diagnosticsUploadService.SendCurrentStatus();
        }

        private void TriggerFirmwareStatusNotification()
        {
            _firmwareStatusUpdater.SendCurrentStatus();
        }

        private void TriggerHeartbeat()
        {
            _commHandler.TriggerHeartbeat();
        }

        private void CancelExpiredReservations(ScheduledTask task)
        {
            // Passes the task's own Time, not the current time, so records are expired only up to
            // the scheduled cutoff even if the task runs late.
            _reservationManager.CancelExpired(task.Time);
        }
    }
}
