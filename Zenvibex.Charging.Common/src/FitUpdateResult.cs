/*
 * Update result codes where Success is 0 and the other members use both negative values (-1 to
 * -11) and positive ones (1, 2 and 11 to 13).
 */
namespace Zenvibex.Charging.Common 
{
    public enum FitUpdateResult
    {
        Success = 0,
        WrongUsage = -1,
        LockError = -2,
        OsError = -3,
        IoError = -4,
        IntegrityError = -5,
        SslError = -6,
        InvalidSignature = -7,
        WrongCompression = -8,
        SetuidError = -9,
        NoPermission = -10,
        EnvError = -11,
        CannotDetermineActiveSystem = 1,
        CannotUpdateBootchooser = 2,
        VersionMismatch = 11,
        BackupFailed = 12,
        RotationFailed = 13
    }
}
