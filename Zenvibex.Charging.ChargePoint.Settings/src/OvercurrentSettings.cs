/*
 * Holds an overcurrent interval and limit, plus a runtime stopwatch excluded from JSON.
 */
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class OvercurrentSettings
    {
        private int _limit;

        [RestartRequired]
        public int Interval { get; set; }

        [RestartRequired]
        [IntRange(100,1000)]
        public int Limit
        {
            get 
            {
                return _limit; 
            }

            // Raises anything below 100 to 100, so 50 becomes 100. No upper bound is applied here,
            // and the field reads 0 until it is first set.
            set 
            {
                _limit = value < 100 ? 100 : value;
            }
        }

        [JsonIgnore]
        public Stopwatch NextTime;
    }
}
