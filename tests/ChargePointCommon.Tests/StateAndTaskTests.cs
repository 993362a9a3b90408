/*
 * Checks that PersistentChargePointState.Clone shares nothing with the original. It also checks
 * that a temporary log level lapses at its end time. The last tests show how internal event tasks
 * settle: answered once, failed by an exception, timed out while still running, and aborted by
 * Dispose before any answer.
 */
using System;
using System.Threading.Tasks;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace ChargePointCommon.Tests
{
    public class StateAndTaskTests
    {
        [Fact]
        public void CloneOfPersistentStateIsIndependent()
        {
            var state = new PersistentChargePointState();
            state.Evses.Add(new PersistentEvseState { EvseId = 1, CurrentCharging = new PersistentChargingState { IdTag = "A" } });

            // The clone is changed at every depth: nested charging state, an evse flag, the evse
            // list and the logging state. The asserts require the original to stay untouched, so
            // lists and nested objects must be copied, not shared.
            var clone = state.Clone();
            clone.Evses[0].CurrentCharging.IdTag = "B";
            clone.Evses[0].Inoperative = true;
            clone.Evses.Add(new PersistentEvseState { EvseId = 2 });
            clone.Logging.TemporarilyIncrease = true;

            Assert.Equal("A", state.Evses[0].CurrentCharging.IdTag);
            Assert.False(state.Evses[0].Inoperative);
            Assert.Single(state.Evses);
            Assert.False(state.Logging.TemporarilyIncrease);
        }

        [Fact]
        public void TemporaryLogLevelEndsAtItsEndTime()
        {
            var logging = new PersistentLoggingState { DefaultLevel = LoggingLevel.Notice, TemporaryLevel = LoggingLevel.Debug, TemporarilyIncrease = true };

            logging.EndOfTemporarilyIncreasedLogsUtc = DateTime.UtcNow.AddDays(1);
            Assert.Equal(LoggingLevel.Debug, logging.CurrentLevel);

            // With the end time one second in the past, CurrentLevel falls back to DefaultLevel.
            // Reading it also clears TemporarilyIncrease, so the getter changes state.
            logging.EndOfTemporarilyIncreasedLogsUtc = DateTime.UtcNow.AddSeconds(-1);
            Assert.Equal(LoggingLevel.Notice, logging.CurrentLevel);
            Assert.False(logging.TemporarilyIncrease);
        }

        [Fact]
        public async Task TaskIsAnsweredOnceByTheEventThread()
        {
            using var task = new StopChargingTask(1, null, ChargingSessionStopReason.Local);

            // Two answers arrive from another thread. The first, true, must settle the task, and
            // the later false must not overwrite Result or Status.
            var eventThread = Task.Run(() =>
            {
                task.TaskFinished(true);
                task.TaskFinished(false);
            });

            Assert.True(task.WaitForTaskToComplete(5000));
            await eventThread;
            Assert.Equal(TaskInternalEventStatus.Finished, task.Status);
            Assert.True(task.Result);
        }

        [Fact]
        public void TaskAnsweredWithExceptionFailsAndUnansweredTaskTimesOut()
        {
            using var failed = new UnlockConnectorTask(1);
            // Answering with a default result and an exception marks the task Failed. The zero
            // timeout still returns true because the task is already done.
            failed.TaskFinished(default, new InvalidOperationException());
            Assert.True(failed.WaitForTaskToComplete(0));
            Assert.Equal(TaskInternalEventStatus.Failed, failed.Status);

            using var pending = new ConnectorStatusForPowerMgmtTask();
            // With no answer within 50 ms, the wait returns false and the task stays Running. An
            // answer given afterwards, with no arguments, still yields a non-null Result.
            Assert.False(pending.WaitForTaskToComplete(50));
            Assert.Equal(TaskInternalEventStatus.Running, pending.Status);
            pending.TaskFinished();
            Assert.NotNull(pending.Result);
        }

        [Fact]
        public void AnswerAfterTheWaiterGaveUpIsDropped()
        {
            // No using here, because Dispose is the step under test. Disposing before any answer
            // marks the task Aborted, and the answer that follows is dropped, so the wait reports
            // false.
            var task = new StopChargingTask(1, null, ChargingSessionStopReason.Local);
            task.Dispose();

            task.TaskFinished(true);

            Assert.Equal(TaskInternalEventStatus.Aborted, task.Status);
            Assert.False(task.WaitForTaskToComplete(0));
        }
    }
}
