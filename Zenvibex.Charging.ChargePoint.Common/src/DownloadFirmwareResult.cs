namespace Zenvibex.Charging.ChargePoint.Common
{
    /// <summary>
    /// Represents values that identify the result of a DownloadFirmware Service.
    /// </summary>
    public enum DownloadFirmwareResult
    {
        /// <summary>
        /// Success is 0, so an unset result reads as Success.
        /// </summary>
        Success,
        DownloadFailed,
        InvalidImage,
        InvalidVersion,
        Error,
        Busy,
        SysCallFailed,

        // Spellings used by the firmware downloader for the results above.
        InvalidOperation = Busy,
        FileError = DownloadFailed,
        VerificationFailed = InvalidImage,
        InstallationFailed = Error
    }
}
