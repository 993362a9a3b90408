/*
 * Implements IPrivilegeHelper by logging each command line with a "FAKE inch-priv" prefix instead
 * of running it, so nothing on the system changes.
 */
using System;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.Fakes {
    public class PrivilegeHelper : IPrivilegeHelper {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public FitUpdateResult FitUpdate(string image) {
            Run("fitupdate " + image);
            // Always reports success, since nothing was run.
            return FitUpdateResult.Success;
        }

        public void PowerOff(int seconds = 0) {
            Run($"poweroff {seconds}");
        }

        public void Reboot(int seconds = 0) {
            Run($"reboot {seconds}");
        }

        public void Restart(SystemServiceEnum service) {
            // The service is sent as its enum name in lower case.
            Run($"service restart " + service.ToString().ToLowerInvariant());
        }

        public void SetLed(string parameters) {
            Run($"led " + parameters);
        }

        public void SetSystemTime(DateTime time) {
            // DateTime subtraction ignores Kind, so the time is measured from the epoch as given.
            // Ticks are 100 ns each, so 1.5 s after the epoch is 15,000,000 ticks, which gives 1
            // and 500,000,000; earlier times give negative values.
            var since_epoch = time - UnixEpoch;
            var sec = since_epoch.Ticks / 10_000_000;
            var usec = (since_epoch.Ticks % 10_000_000) * 100;
            Run($"time {sec} {usec}");
        }

        private static void Run(string cmd) {
            _log.Info("FAKE inch-priv " + cmd);
        }
    }
}
