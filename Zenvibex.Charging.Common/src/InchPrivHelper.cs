/*
 * Builds an inch-priv command line for each privileged operation and hands it to Run, which logs
 * the command, waits for the process to end and returns its exit code. Only FitUpdate uses that
 * code, reading it as a FitUpdateResult; the other operations ignore it.
 */
using System;
using System.Diagnostics;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// Runs each privileged command through app/bin/inch-priv, with the same arguments the fake
    /// helper logs.
    /// </summary>
    internal class InchPrivHelper : IPrivilegeHelper
    {
        private const string InchPriv = "app/bin/inch-priv";
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public FitUpdateResult FitUpdate(string image)
        {
            return (FitUpdateResult)Run("fitupdate " + image);
        }

        public void PowerOff(int seconds = 0)
        {
            Run($"poweroff {seconds}");
        }

        public void Reboot(int seconds = 0)
        {
            Run($"reboot {seconds}");
        }

        public void Restart(SystemServiceEnum service)
        {
            Run("service restart " + service.ToString().ToLowerInvariant());
        }

        public void SetLed(string parameters)
        {
            Run("led " + parameters);
        }

        public void SetSystemTime(DateTime time)
        {
            // The arguments are whole seconds since the Unix epoch, then the remaining ticks times
            // 100, which is nanoseconds. For example, 1.5 s after the epoch is 15,000,000 ticks,
            // giving "time 1 500000000".
            var sinceEpoch = time - UnixEpoch;
            var sec = sinceEpoch.Ticks / 10_000_000;
            var usec = (sinceEpoch.Ticks % 10_000_000) * 100;
            Run($"time {sec} {usec}");
        }

        private static int Run(string arguments)
        {
            _log.Info("inch-priv " + arguments);
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(InchPriv, arguments) { UseShellExecute = false }))
                {
                    // Waits with no timeout, so a hung inch-priv blocks the caller.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        _log.Warn("inch-priv {0} exited with {1}", arguments, process.ExitCode);
                    }
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Cannot run inch-priv {0}", arguments);
                // A failure to start the process is reported as the OsError code, which FitUpdate
                // returns as its result.
                return (int)FitUpdateResult.OsError;
            }
        }
    }
}
