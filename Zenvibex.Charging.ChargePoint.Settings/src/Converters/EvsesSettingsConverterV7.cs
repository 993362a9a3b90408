/*
 * Produces EVSE settings version 7 for the first EVSE only. It copies the Overcurrent value of a
 * freshly constructed EvseSettings and turns software overcurrent protection off.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class EvsesSettingsConverterV7 : IConversionTask
    {
        public string SettingsType => "EvsesSettings";
        public int OutputVersion => 7;

        public string Convert(string oldSettings)
        {
            JArray root = JArray.Parse(oldSettings);
            var firstEvse = root[0];
            var overcurrentSettings = new EvseSettings().Overcurrent;
            // The default value is serialized and parsed back as a JArray, so it must serialize to
            // a JSON array or JArray.Parse throws.
            firstEvse["Overcurrent"] = JArray.Parse(JsonHelper.Serialize(overcurrentSettings));
            firstEvse["SWOvercurrentProtectionEnabled"] = false;

            return JsonHelper.Serialize(root);
        }
    }
}
