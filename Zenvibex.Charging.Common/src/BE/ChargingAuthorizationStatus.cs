/*
 * Lists outcomes of a charging authorization check, numbered in declaration order from 1, followed
 * by alias names that reuse those numbers.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingAuthorizationStatus
    {
        /// <summary>
        /// Each outcome carries whether it was decided locally or remotely. Starts at 1, so zero is
        /// not a valid status.
        /// </summary>
        AcceptedLocal = 1,
        BlockedLocal,
        ExpiredLocal,
        InvalidLocal,
        AcceptedRemote,
        BlockedRemote,
        ExpiredRemote,
        InvalidRemote,
        ConcurrentNotAllowedRemote,
        /// <summary>
        /// The two communication-failure outcomes are 10 and 11: one rejects and one accepts when
        /// the remote check could not complete.
        /// </summary>
        RejectedSinceRemoteAuthorizationCommunicationFailed,
        AcceptedAfterRemoteAuthorizationCommunicationFailed,
        InternalAuthorizationError,
        RemoteAuthorizationFailedConnectorInFaultOrNotAvailable,
        IdentificationCannotStopCharging,
        BlockedMaxTransactions,
        Offline,
        Unknown,
        Inoperative,
        LocallyRejected,
        REJECTED,

        // Other names for the members above.
        LocallyAccepted = AcceptedLocal,
        LocallyBlocked = BlockedLocal,
        LocallyInvalid = InvalidLocal,
        /// <summary>
        /// Aliases without a Local suffix point at the remote outcomes, so Accepted equals
        /// AcceptedRemote, 5, not AcceptedLocal, 1.
        /// </summary>
        Accepted = AcceptedRemote,
        Blocked = BlockedRemote,
        /// <summary>
        /// CardBlocked and Blocked both equal 6, so a comparison cannot tell them apart.
        /// </summary>
        CardBlocked = BlockedRemote,
        Expired = ExpiredRemote,
        Invalid = InvalidRemote,
        Other_IdTagNotDeactivated = InvalidRemote,
        ConcurrentTx = ConcurrentNotAllowedRemote,
        Other_ConcurrentTx = ConcurrentNotAllowedRemote,
        CommunicationTimeout = RejectedSinceRemoteAuthorizationCommunicationFailed,
        InternalError = InternalAuthorizationError,
        ConnectorFault = RemoteAuthorizationFailedConnectorInFaultOrNotAvailable
    }
}
