/*
 * Wraps a StatusNotification request and its reply for sending to the central system. The
 * connector id comes from the request, and a session id can be attached. Newtonsoft.Json
 * serializes Request and Response only, because the other members carry [JsonIgnore].
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Newtonsoft.Json;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Contains status notification request/response data.
    /// </summary>
    public class StatusNotificationCall : EventArgs, ICall
    {
        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.StatusNotification;

        [JsonIgnore]
        public long CallId { get; set; }

        /// <summary>
        /// Reads through to the request; it is null while Request is null.
        /// </summary>
        [JsonIgnore]
        public int? ConnectorId => this.Request?.ConnectorId;

        [JsonIgnore]
        public long? ChargingSessionId { get; set; }

        [JsonIgnore]
        public int NumRetries { get; set; }

        [JsonIgnore]
        public TimeSpan Timestamp { get; set; }

        public StatusNotificationRequest Request { get; set; }

        public StatusNotificationResponse Response { get; set; }

        /// <summary>
        /// Any non-null reply counts as success. It is kept only when the adapter calls the primary
        /// server.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.StatusNotification(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }
    }
}
