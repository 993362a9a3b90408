/*
 * Wraps a System.Threading.Timer that passes its timer id to the callback, using either the
 * specified due time or an aligned start.
 */
using System;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal class TimerAdapter : IDisposable
    {
        private readonly Timer _timer;
        public TimerSpecification Specification { get; private set; }

        public TimerAdapter(
            int timerId,
            TimerSpecification timerSpec,
            TimerCallback timerCallback)
        {
            Specification = timerSpec;

            // An aligned timer ignores DueTime. Its first ring waits
            // DateTime.UtcNow.Remaining(Period), and it then repeats every Period.
            if (timerSpec.IsAligned)
            {
                TimeSpan spec = Specification.Period;
                TimeSpan remaining = DateTime.UtcNow.Remaining(spec);
                _timer = new Timer(timerCallback, timerId, remaining, timerSpec.Period);
            }
            else
            {
                _timer = new Timer(timerCallback, timerId, timerSpec.DueTime, timerSpec.Period);
            }
        }

        public void Stop()
        {
            // Passing -1 for both values is Timeout.Infinite, which disables the timer without
            // disposing it.
            _timer.Change(-1, -1);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
