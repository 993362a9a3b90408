namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    /// <summary>
    /// Defines communication status with central system
    /// </summary>
    public enum CentralSystemCommunicationStatus
    {
        /// <summary>
        /// Communication with the central system is disabled
        /// </summary>
        Disabled,
        /// <summary>
        /// Communication with the central system is successfuly established
        /// </summary>
        Connected,
        /// <summary>
        /// Communication error occured
        /// </summary>
        ProtocolError,
        /// <summary>
        /// Failed to establish TLS tunnel
        /// (connection could be established, but could not establish a secure TLS session)
        /// </summary>
        TlsError,
        /// <summary>
        /// Failed to establish underlaying connection (connection timed out)
        /// </summary>
        ConnectFailure,
        /// <summary>
        /// An operation was to be send but the central system failed to reply in a timely fashion.
        /// This usually indicates a problem with the backend.
        /// </summary>
        NoResponse,
        /// <summary>
        /// Failed to establish an underlaying connection (failed to resolve the host name)
        /// </summary>
        DnsResolutionFailed
    }
}
