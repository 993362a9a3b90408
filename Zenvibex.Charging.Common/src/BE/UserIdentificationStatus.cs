namespace Zenvibex.Charging.Common.BE
{
    public enum UserIdentificationStatus
    {
        /// <summary>
        /// Starts at 1, so a default zero value is not Active.
        /// </summary>
        Active = 1,
        Blocked,
        Expired,
        Invalid,
        Unknown,
        Inoperative,

        // Other names for the members above.
        Authorized = Active
    }
}
