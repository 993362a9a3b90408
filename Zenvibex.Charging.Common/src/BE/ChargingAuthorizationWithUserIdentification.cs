/*
 * Extends an authorization record with its full user identification under one extra JSON key.
 */
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
    public class ChargingAuthorizationWithUserIdentification : ChargingAuthorization
    {
        [JsonProperty("userIdentification")] public UserIdentification UserIdentification;
    }
}
