/*
 * Describes one message to the central system. Invoke runs it against an
 * ICentralSystemServiceAdapter and returns a bool; the message also carries a retry count, a
 * timestamp, and optional connector and session ids.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem {
    public interface ICall {
        bool Invoke(ICentralSystemServiceAdapter client);
        CentralSystemCallType Type { get; }
        long CallId { get; set; }
        int? ConnectorId { get; }
        long? ChargingSessionId { get; set; }
        int NumRetries { get; set; }
        TimeSpan Timestamp { get; set; }
    }
}
