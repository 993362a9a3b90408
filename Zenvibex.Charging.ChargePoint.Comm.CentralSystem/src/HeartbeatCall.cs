/*
 * Wraps a Heartbeat request and its reply for sending to the central system. The request is
 * created up front, so a new instance is ready to send. Newtonsoft.Json skips the [JsonIgnore]
 * members, leaving Request and Response as the serialized content.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Newtonsoft.Json;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Contains heartbeat request/response data.
    /// </summary>
    public class HeartbeatCall : EventArgs, ICall
    {
        /// <summary>
        /// Starts with an empty request, so Invoke never passes a null request unless Request is
        /// later cleared.
        /// </summary>
        public HeartbeatCall()
        {
            this.Request = new HeartbeatRequest();
        }

        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.Authorize;

        [JsonIgnore]
        public long CallId { get; set; }

        [JsonIgnore]
        public int? ConnectorId => null;

        [JsonIgnore]
        public long? ChargingSessionId { get => null; set { } }

        [JsonIgnore]
        public int NumRetries { get; set; }

        [JsonIgnore]
        public TimeSpan Timestamp { get; set; }

        public HeartbeatRequest Request { get; set; }
         
        public HeartbeatResponse Response { get; set; }

        /// <summary>
        /// Any non-null reply is success. Response is set only when the adapter calls the primary
        /// server.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.Heartbeat(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }

    }
}
