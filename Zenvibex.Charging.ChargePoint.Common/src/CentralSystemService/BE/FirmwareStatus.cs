/*
 * Firmware states in alphabetical order, so the default value is Downloaded, not Idle.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum FirmwareStatus
    {
        Downloaded,
        DownloadFailed,
        Downloading,
        Idle,
        InstallationFailed,
        Installed,
        Installing
    }
}
