/*
 * Wraps a FirmwareStatusNotification request and its reply for sending to the central system.
 * Newtonsoft.Json omits the [JsonIgnore] members, so Request and Response are the serialized
 * content. The call has no connector, and its session id stays null whatever is assigned.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Newtonsoft.Json;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Firmware status notification call for the CallQueueWorkItem.
    /// </summary>
    public class FirmwareStatusNotificationCall : EventArgs, ICall
    {
        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.FirmwareStatusNotification;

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

        public FirmwareStatusNotificationRequest Request { get; set; }

        public FirmwareStatusNotificationResponse Response { get; set; }

        /// <summary>
        /// Reports success whenever the adapter returns a reply. It stores that reply only when the
        /// adapter calls the primary server.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.FirmwareStatusNotification(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }
    }
}
