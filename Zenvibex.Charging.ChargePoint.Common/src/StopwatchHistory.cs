/*
 * Records labelled timestamps relative to the first AddEvent and prints each with the gap since
 * the previous one. The first event starts the stopwatch and is stamped 0; events at 0, 120 and
 * 300 ms print as 0 (0), 120 (120) and 300 (180). After Stop, call Reset before reuse, because a
 * later AddEvent would be stamped 0 and resume the old elapsed time.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public class StopwatchHistory
    {
        private class StopwatchEvent
        {
            public long Milliseconds;
            public string Description;
        }

        private Stopwatch _stopwatch = new Stopwatch();
        private List<StopwatchEvent> _events = new List<StopwatchEvent>();

        public void AddEvent(string description) {
            var thisEvent = new StopwatchEvent()
            {
                Milliseconds = _stopwatch.IsRunning ? _stopwatch.ElapsedMilliseconds : 0,
                Description = description                    
            };
            if (!_stopwatch.IsRunning)
                _stopwatch.Start();

            _events.Add(thisEvent);
        }
        public void Stop()
        {
            AddEvent("Stop");
            _stopwatch.Stop();
        }

        public void Reset()
        {
            _stopwatch.Reset();
            _events.Clear();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            long lastMs = 0;
            foreach(var e in _events)
            {
                var deltaMs = e.Milliseconds - lastMs;
                sb.AppendFormat("{0} ({1}) - {2}", e.Milliseconds, deltaMs, e.Description);
                sb.AppendLine();
                lastMs = e.Milliseconds;
            }
            return sb.ToString();
        }

    }
}
