/*
 * Record serialized with Newtonsoft.Json under camelCase names. When the JSON omits the window or
 * weekday fields, the initializers leave FromTime at 0 hours, ToTime at 24 hours and WeekDays at
 * -1.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class CommercialData
    {
        [JsonProperty("commercialId")]
        public long CommercialId;
        [JsonProperty("onLcd")]
        public bool OnLcd;
        [JsonProperty("onWeb")]
        public bool OnWeb;
        [JsonProperty("image")]
        public string Image;
        [JsonProperty("fromTime")]
        public TimeSpan FromTime = TimeSpan.FromHours(0);
        [JsonProperty("toTime")]
        public TimeSpan ToTime = TimeSpan.FromHours(24);
        [JsonProperty("weekDays")]
        public int WeekDays = -1;
    }
}
