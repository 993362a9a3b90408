/*
 * Wraps a transaction-started request and its reply for sending to the central system, along with
 * an optional identification type. ChargingSessionId is settable, so the call can be tied to a
 * session, but ConnectorId is always null. Newtonsoft.Json writes Request, Response and
 * UserIdentificationType.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Contains start transaction request/response data.
    /// </summary>
    public class StartTransactionCall : EventArgs, ICall
    {
        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.StartTransaction;

        [JsonIgnore]
        public long CallId { get; set; }

        [JsonIgnore]
        public int? ConnectorId => null;

        [JsonIgnore]
        public long? ChargingSessionId { get; set; }

        [JsonIgnore]
        public int NumRetries { get; set; }

        [JsonIgnore]
        public TimeSpan Timestamp { get; set; }

        public TransactionStartedRequest Request { get; set; }

        public TransactionStartedResponse Response { get; set; }

        /// <summary>
        /// Nullable, so a start can be queued without knowing how the user was identified.
        /// </summary>
        public UserIdentificationType? UserIdentificationType { get; set; }

        /// <summary>
        /// Any non-null reply counts as success. Only a primary server's reply is kept in Response.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.TransactionStarted(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }
    }
}
