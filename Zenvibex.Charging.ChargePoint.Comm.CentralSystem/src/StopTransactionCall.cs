/*
 * Wraps a transaction-stopped request and its reply for sending to the central system, together
 * with the identification type used. ChargingSessionId can be set to link the call to a session,
 * while ConnectorId is always null. Newtonsoft.Json writes Request, Response and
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
    /// Contains stop transaction request/response data.
    /// </summary>
    public class StopTransactionCall : EventArgs, ICall
    {
        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.StopTransaction;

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

        public TransactionStoppedRequest Request { get; set; }

        public TransactionStoppedResponse Response { get; set; }

        /// <summary>
        /// Not nullable here, so a stop always carries an identification type, its enum default if
        /// never set.
        /// </summary>
        public UserIdentificationType UserIdentificationType { get; set; }

        /// <summary>
        /// Success is any non-null reply. Response holds it only when the adapter calls the primary
        /// server.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.TransactionStopped(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }
    }
}
