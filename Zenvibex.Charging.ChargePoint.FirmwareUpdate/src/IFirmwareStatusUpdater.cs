/*
 * Contract between the firmware downloader and the persisted installation status: reading it,
 * changing it from a status or a download result, re-sending it, and completing it after a
 * restart.
 */
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.FirmwareUpdate
{
    public interface IFirmwareStatusUpdater
    {
        FirmwareStatus GetCurrentStatus();
        SwInstallationStatusEnum GetOverallInstallationStatus();
        void BeginInstallation();
        void UpdateOverallStatus(SwInstallationStatusEnum status, string reason);
        void UpdateOverallStatus(DownloadFirmwareResult result, string reason);
        void SendCurrentStatus();
        void CheckForUpgrade(IBoardInfo boardInfo);
    }
}
