/*
 * Holds one charging authorization, serialized with Newtonsoft.Json under the camelCase keys named
 * in each attribute.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
    public class ChargingAuthorization
    {
        [JsonProperty("chargingAuthorizationId")]
        public long ChargingAuthorizationId;

        [JsonProperty("identificationCode")] public string IdentificationCode;

        [JsonProperty("userIdentificationType")]
        public UserIdentificationType UserIdentificationType;

        /// <summary>
        /// Both this and UserId are nullable, so either can be absent, and by default it then
        /// serializes as JSON null.
        /// </summary>
        [JsonProperty("userIdentificationId")]
        public long? UserIdentificationId;

        [JsonProperty("userId")] public long? UserId;

        [JsonProperty("startedTime")] public DateTime StartedTime;

        /// <summary>
        /// Can stay null, unlike StartedTime, which always has a value.
        /// </summary>
        [JsonProperty("resolvedTime")]
        public DateTime? ResolvedTime;

        [JsonProperty("authorizationSource")]
        public ChargingAuthorizationSource AuthorizationSource;

        [JsonProperty("authorizationStatus")]
        public ChargingAuthorizationStatus AuthorizationStatus;

        [JsonProperty("connectorId")] public int? ConnectorId;
    }
}
