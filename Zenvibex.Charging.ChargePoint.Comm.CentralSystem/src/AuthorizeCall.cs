/*
 * Wraps an Authorize request and its reply for sending to the central system. Newtonsoft.Json
 * skips the [JsonIgnore] members, so a serialized call holds Request, Response and
 * UserIdentificationType. ConnectorId and ChargingSessionId are fixed at null.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Contains Authorize request/response data.
    /// </summary>
    public class AuthorizeCall : EventArgs, ICall
    {
        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.Authorize;

        [JsonIgnore]
        public long CallId { get; set; }

        [JsonIgnore]
        public int? ConnectorId => null;

        /// <summary>
        /// The setter discards any value, so the getter always stays null.
        /// </summary>
        [JsonIgnore]
        public long? ChargingSessionId { get => null; set { } }

        [JsonIgnore]
        public int NumRetries { get; set; }

        [JsonIgnore]
        public TimeSpan Timestamp { get; set; }

        public AuthorizeRequest Request { get; set; }

        public AuthorizeResponse Response { get; set; }

        public UserIdentificationType UserIdentificationType { get; set; }

        /// <summary>
        /// Any non-null reply counts as success. It is stored only when the adapter calls the
        /// primary server.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.Authorize(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }
    }
}
