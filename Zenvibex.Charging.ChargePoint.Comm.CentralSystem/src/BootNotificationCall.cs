/*
 * Wraps a BootNotification request and its reply for sending to the central system.
 * Newtonsoft.Json skips the [JsonIgnore] members, leaving Request and Response as the serialized
 * content. ConnectorId always reads null, and ChargingSessionId ignores writes and stays null.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Newtonsoft.Json;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Boot notification call for the CallQueueWorkItem.
    /// </summary>
    public class BootNotificationCall : EventArgs, ICall
    {
        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.BootNotification;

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

        public BootNotificationRequest Request { get; set; }

        public BootNotificationResponse Response { get; set; }

        /// <summary>
        /// Success means the adapter returned any reply. That reply is kept only when the adapter
        /// calls the primary server, so another server's answer never lands in Response.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.BootNotification(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }
    }
}
