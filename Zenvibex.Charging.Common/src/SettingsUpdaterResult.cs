/*
 * Outcomes of a settings update, followed by the kind of validation that failed.
 */
namespace Zenvibex.Charging.Common
{
    public enum SettingsUpdaterResult
    {
        NoChange = 0,
        Success = 1,
        RestartRequired = 2,
        Readonly = 3,
        Error = 4,
        NotFound = 5,
        /// <summary>
        /// These aliases share values, so Accepted equals Success (1); AcceptedComFailed is a
        /// separate value, 6.
        /// </summary>
        Accepted = Success,
        RebootRequired = RestartRequired,
        ReadOnly = Readonly,
        UnknownKey = NotFound,
        AcceptedComFailed = 6
    }

    public enum SettingsUpdaterErrorType
    {
        Unknown,
        Interval,
        Enum,
        IpRange,
        IpRangeOrEmpty,
        UnknownType
    }
}
