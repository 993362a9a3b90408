/*
 * Enumerates call outcomes: success, protocol, TLS, connection and DNS failures, no response, and
 * queueing and limit states.
 */
namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem {
    public enum CallStatus {
        Succeeded,
        ProtocolError,
        TlsError,
        ConnectFailure,
        NoResponse,
        DnsResolutionFailed,
        Enqueued,
        LimitReached,
        LimitReachedNotification,
        InvalidTransaction,
        FirstQueue
    }
}
