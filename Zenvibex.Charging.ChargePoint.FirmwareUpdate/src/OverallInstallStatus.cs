using System;
using System.IO;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.FirmwareUpdate
{
    /// <summary>
    /// The installation state that survives a restart.
    /// </summary>
    public class OverallInstallStatus
    {
        public SwInstallationStatusEnum Status { get; set; } = SwInstallationStatusEnum.Idle;

        public bool InstallationInProgress { get; set; }

        public DateTime StartedLocalTime { get; set; }
    }

    /// <summary>
    /// Reads and writes the installation state in state/zenvibex/InstallStatus.json. Every read
    /// goes to the file, so a missing or unreadable file gives a new Idle state.
    /// </summary>
    public static class OverallInstallStatusProvider
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public static OverallInstallStatus OverallStatus
        {
            get
            {
                try
                {
                    if (File.Exists(Const.OverallInstallStatusPath))
                    {
                        return JsonHelper.ReadFromFile<OverallInstallStatus>(Const.OverallInstallStatusPath) ?? new OverallInstallStatus();
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Failed to read install status from {0}", Const.OverallInstallStatusPath);
                }
                return new OverallInstallStatus();
            }
        }

        public static void Save(OverallInstallStatus status)
        {
            JsonHelper.WriteToFile(Const.OverallInstallStatusPath, status);
        }
    }
}
