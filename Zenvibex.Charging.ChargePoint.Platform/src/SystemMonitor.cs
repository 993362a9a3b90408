/*
 * Samples the Linux load averages and memory figures on a timer, logs them, and calls an optional
 * callback when the one-minute load is high. Start and Stop reschedule the timer under the same
 * lock each tick tries to take, so a tick that finds the lock held is skipped rather than run
 * alongside another. On Windows the loads are NaN and memory is logged as unsupported.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Platform
{
    public class SystemMonitor
    {
        private readonly Action _onHighCpu;
        private readonly bool _writeToConsole;

        private readonly Timer _timer;
        private readonly object _lockThis = new object();

        private readonly TimeSpan _timerInterval = TimeSpan.FromSeconds(10);
        private readonly Stopwatch _stopwatch = new Stopwatch();

        private readonly TimeSpan _memoryReportInterval = TimeSpan.FromMinutes(10);

        public SystemMonitor(Action onHighCpu = null, bool writeToConsole = false)
        {
            _onHighCpu = onHighCpu;
            _writeToConsole = writeToConsole;
            // The timer is created stopped, so nothing runs until Start.
            _timer = new Timer(Timer_Tick);
        }

        private static (float, float, float) GetLoadAverages()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return (float.NaN, float.NaN, float.NaN);
            }
            // /proc/loadavg begins with the 1, 5 and 15 minute averages, e.g. "0.52 0.58 0.59
            // 1/467 12345". Only the first three fields are parsed.
            var parts = File.ReadAllText("/proc/loadavg").Split(' ');
            // Parsing uses the invariant culture, so a value like "0.52" is read the same under
            // any current culture.
            var index1 = float.Parse(parts[0], CultureInfo.InvariantCulture);
            var index5 = float.Parse(parts[1], CultureInfo.InvariantCulture);
            var index15 = float.Parse(parts[2], CultureInfo.InvariantCulture);
            return (index1, index5, index15);
        }

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private static void LogMemoryReport()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _log.Verbose("TotalPhysMem: PLATFORM NOT SUPPORTED");
                _log.Verbose("AvailPhysMem: PLATFORM NOT SUPPORTED");
                return;
            }
            var lines = File.ReadAllLines("/proc/meminfo");
            var total = ParseMemoryEntry("MemTotal:", lines);
            var avail = ParseMemoryEntry("MemAvailable:", lines);
            _log.Verbose($"TotalPhysMem: {total:#,##0} KiB, AvailPhysMem: {avail:#,##0} KiB");
        }

        private static long ParseMemoryEntry(string name, string[] lines)
        {
            foreach (var line in lines)
            {
                if (line.StartsWith(name, StringComparison.Ordinal))
                {
                    // Strips the name and the trailing " kB": "MemTotal:       16314556 kB" leaves
                    // "       16314556". long.Parse accepts the leading spaces by default.
                    return long.Parse(line.Substring(name.Length, line.Length - name.Length - " kB".Length));
                }
            }
            // A missing entry throws into Timer_Tick's catch. The stopwatch has already restarted,
            // so the next report waits a full interval.
            throw new InvalidOperationException();
        }

        public void Start()
        {
            lock (_lockThis)
            {
                // A due time of zero runs the first tick at once, then one every ten seconds.
                _timer.Change(TimeSpan.Zero, _timerInterval);
            }
        }

        public void Stop()
        {
            lock (_lockThis)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void Timer_Tick(object notUsed)
        {
            try
            {
                using (var lockGuard = LockGuard.TryLock(_lockThis))
                {
                    if (!lockGuard.Locked)
                    {
                        _log.Error("Timer is already executing! CPU must be veeeeery slow!");
                        return;
                    }
                    var (cpuLoad, cpuLoad5, cpuLoad15) = GetLoadAverages();
                    // The threshold scales with core count: on 4 cores it is 3.6, so a one-minute
                    // load of 3.7 fires the callback. NaN never compares greater, so on Windows
                    // the callback never fires.
                    if (_onHighCpu != null && cpuLoad > 0.9f * Environment.ProcessorCount)
                    {
                        _onHighCpu();
                    }
                    _log.Verbose($"CPU loads: {cpuLoad} {cpuLoad5} {cpuLoad15}");
                    if (_writeToConsole)
                    {
                        Console.WriteLine($"CPU loads: {cpuLoad} {cpuLoad5} {cpuLoad15}");
                    }

                    // On the first tick the stopwatch is not running, so memory is reported at
                    // once. After that, a report comes on the first tick that finds more than ten
                    // minutes elapsed.
                    if (!_stopwatch.IsRunning || _stopwatch.Elapsed > _memoryReportInterval)
                    {
                        _stopwatch.Reset();
                        _stopwatch.Start();
                        LogMemoryReport();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching everything keeps an exception off the timer thread, where it would end
                // the process, and the timer keeps its schedule.
                _log.Error(ex, "");
            }
        }
    }
}
