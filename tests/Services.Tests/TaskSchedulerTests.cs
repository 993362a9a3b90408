/*
 * Checks that the task scheduler's run loop keeps going after a handler throws a cancellation
 * exception while the scheduler was never stopped. It schedules a heartbeat that is already due,
 * whose proxied handler throws, and a boot notification due six seconds later, then waits for the
 * proxy to record that the boot notification ran.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Services;

namespace Services.Tests
{
    public class TaskSchedulerTests
    {
        /// <summary>Heartbeat times out (OperationCanceledException); a boot notification is recorded.</summary>
        public class CommHandler : DispatchProxy
        {
            public readonly ManualResetEventSlim Booted = new ManualResetEventSlim();
            /// <summary>
            /// Every call on the proxied ICommHandler ends up here, and any method other than the
            /// two named ones just returns null.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                // TaskCanceledException derives from OperationCanceledException, so the heartbeat
                // fails as a cancellation even though Stop was not called.
                if (method.Name == nameof(ICommHandler.TriggerHeartbeat)) throw new TaskCanceledException("heartbeat timed out");
                if (method.Name == nameof(ICommHandler.SendBootNotification)) Booted.Set();
                return null;
            }
        }

        private sealed class EmptyStore : ITaskStore
        {
            public void Load(List<ScheduledTask> tasks) { }
            public void Save(IList<ScheduledTask> tasks) { }
        }

        [Fact]
        public void HandlerCanceledWithoutStop_LoopKeepsRunningLaterTasks()
        {
            // The created object is both the ICommHandler and a CommHandler, which is why the wait
            // below casts it through object to reach Booted.
            var comm = DispatchProxy.Create<ICommHandler, CommHandler>();
            // EmptyStore loads and saves nothing, so only the two tasks scheduled here exist.
            var scheduler = new TaskSchedulerService(comm, null, null, null, new EmptyStore());
            scheduler.Schedule(new ScheduledTask { Type = ScheduledTaskType.TriggerHeartbeat, Time = DateTime.UtcNow.AddMinutes(-1) });
            // Due only at the second pass of the ~4 s loop.
            scheduler.Schedule(new ScheduledTask { Type = ScheduledTaskType.TriggerBootNotification, Time = DateTime.UtcNow.AddSeconds(6) });
            scheduler.Start();
            try
            {
                // Fifteen seconds covers the six-second delay with room to spare; if the boot task
                // never runs in that time, the test fails with the given message.
                Assert.True(((CommHandler)(object)comm).Booted.Wait(TimeSpan.FromSeconds(15)), "boot notification task never ran");
            }
            finally { scheduler.Stop(); }
        }
    }
}
