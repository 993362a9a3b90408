/*
 * Produces DAL settings version 8 by raising MaxChargingSessions from exactly 100 to 5000. Any
 * other stored value, or a missing key, is left as it was.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class DalSettingsConverterV8 : IConversionTask
    {
        public string SettingsType => "DalSettings";
        public int OutputVersion => 8;

        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);

            // The int cast throws on a null or non-numeric value. Example: 250 fails the test and
            // stays 250.
            if(root.TryGetValue("MaxChargingSessions", out var items) && (int)items == 100 )
            {
                root["MaxChargingSessions"] = 5000;
            }

            return JsonHelper.Serialize(root);
        }
    }
}
