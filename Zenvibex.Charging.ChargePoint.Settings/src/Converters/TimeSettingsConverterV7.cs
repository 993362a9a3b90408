/*
 * Produces time settings version 7 by setting TimeServers to two public NTP host names, replacing
 * any earlier list.
 */
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class TimeSettingsConverterV7 : IConversionTask
    {
        public string SettingsType => "TimeSettings";
        public int OutputVersion => 7;
        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);

            // The servers are stored as one comma-separated string, not as a JSON array.
            root["TimeServers"] = "pool.ntp.org,time.windows.com";

            return JsonHelper.Serialize(root);
        }
    }
}
