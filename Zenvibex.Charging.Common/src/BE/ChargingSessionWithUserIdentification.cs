/*
 * Adds the linked user identification and user to a charging session under two extra JSON keys.
 */
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
    // only used in the Viewer
    public class ChargingSessionWithUserIdentification : ChargingSession
    {
        [JsonProperty("userIdentification")] public UserIdentification UserIdentification;
        [JsonProperty("user")] public User User;
    }
}
