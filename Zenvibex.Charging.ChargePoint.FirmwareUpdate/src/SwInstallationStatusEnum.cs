namespace Zenvibex.Charging.ChargePoint.FirmwareUpdate
{
    /// <summary>
    /// Overall firmware installation state; persisted in the install status file.
    /// </summary>
    public enum SwInstallationStatusEnum
    {
        Idle,
        Downloading,
        Downloaded,
        DownloadFailed,
        InvalidFile,
        Installing,
        InstallationScheduled,
        InstallVerificationInProgress,
        InstallationComplete,
        InstallationFailed,
        InstallVerificationFailed,
        PartialUploadFailure
    }
}
