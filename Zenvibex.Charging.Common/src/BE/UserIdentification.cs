/*
 * Holds one way a user identifies, with an identification code and number, a type, a source, a
 * status, an optional expiry and audit fields. It is serialized with Newtonsoft.Json under
 * camelCase keys.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
    public class UserIdentification
    {
        [JsonProperty("userIdentificationId")] public long UserIdentificationId;

        /// <summary>
        /// Non-nullable here, while ChargingAuthorization and ChargingSession hold UserId as
        /// nullable.
        /// </summary>
        [JsonProperty("userId")] public long UserId;

        [JsonProperty("userIdentificationType")]
        public UserIdentificationType UserIdentificationType;

        [JsonProperty("userIdentificationSource")]
        public UserIdentificationSource UserIdentificationSource;

        [JsonProperty("userIdentificationStatus")]
        public UserIdentificationStatus UserIdentificationStatus;

        [JsonProperty("identificationCode")] public string IdentificationCode;

        [JsonProperty("number")] public string Number;

        /// <summary>
        /// Nullable, so an identification may have no expiry date.
        /// </summary>
        [JsonProperty("expirationDate")] public DateTime? ExpirationDate;

        /// <summary>
        /// A nullable int, so an identification can exist without a whitelist version.
        /// </summary>
        [JsonProperty("whiteListVersion")] public int? WhiteListVersion; // used for RFID Whitelisting - OCPPCP16

        [JsonProperty("insertedTime")] public DateTime InsertedTime;

        [JsonProperty("insertedByOperatorId")] public long? InsertedByOperatorId;

        [JsonProperty("deletedTime")] public DateTime? DeletedTime;

        [JsonProperty("deletedByOperatorId")] public long? DeletedByOperatorId;

        [JsonProperty("deleted")] public bool Deleted;
    }
}
