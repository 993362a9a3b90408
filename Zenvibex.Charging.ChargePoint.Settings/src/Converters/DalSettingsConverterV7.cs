/*
 * Produces DAL settings version 7 by setting MaxPowerSamples to 10000, replacing any stored value.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class DalSettingsConverterV7 : IConversionTask
    {
        public string SettingsType => "DalSettings";
        public int OutputVersion => 7;

        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);

            root["MaxPowerSamples"] = 10000;

            return JsonHelper.Serialize(root);
        }
    }
}
