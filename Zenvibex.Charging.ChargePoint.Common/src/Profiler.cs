/*
 * Accumulates named elapsed times. Begin starts or resumes one stopwatch per key and End pauses
 * it, so repeated Begin/End pairs for a key add up. Calling End on a key never begun throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class Profiler
    {
        private static readonly Dictionary<string, Stopwatch> _times = new Dictionary<string, Stopwatch>();
        
        /// <summary>
        /// Lazy: elapsed values are read when the result is enumerated, not when this method is
        /// called.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, TimeSpan>> GetEnumerator()
        {
            return _times.Select(t => new KeyValuePair<string, TimeSpan>(t.Key, t.Value.Elapsed));
        }

        public static void Begin(string key)
        {
            if (!_times.TryGetValue(key, out var stopwatch))
            {
                stopwatch = new Stopwatch();
                _times[key]=stopwatch;
            }            
            stopwatch.Start();
        }

        public static void End(string key)
        {
            _times[key].Stop();
        }

        public static void Clear()
        {
            _times.Clear();
        }
    }
}
