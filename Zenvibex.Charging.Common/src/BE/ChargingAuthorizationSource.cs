namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Starts at 1, so an uninitialized zero value names neither source.
    /// </summary>
    public enum ChargingAuthorizationSource
    {
        LocalAuthorization = 1,
        RemoteAuthorization,

        // Other names for the members above.
        Local = LocalAuthorization,
        Remote = RemoteAuthorization
    }
}
