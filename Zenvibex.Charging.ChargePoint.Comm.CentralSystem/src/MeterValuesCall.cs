/*
 * Wraps a MeterValues request and its reply for sending to the central system. Unlike most calls
 * here, ChargingSessionId can be set, which ties the call to a session. ConnectorId is always
 * null. Only Request and Response survive Newtonsoft.Json serialization.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Newtonsoft.Json;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Contains meter values request/response data.
    /// </summary>
    public class MeterValuesCall : EventArgs, ICall
    {
        [JsonIgnore]
        public CentralSystemCallType Type => CentralSystemCallType.MeterValues;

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

        public MeterValuesRequest Request { get; set; }

        public MeterValuesResponse Response { get; set; }

        /// <summary>
        /// Success means any non-null reply. It is stored only when the adapter calls the primary
        /// server.
        /// </summary>
        public bool Invoke(ICentralSystemServiceAdapter adapter)
        {
            var response = adapter.MeterValues(this.Request);
            if (adapter.CallsPrimaryServer)
                this.Response = response;

            return response != null;
        }
    }
}
