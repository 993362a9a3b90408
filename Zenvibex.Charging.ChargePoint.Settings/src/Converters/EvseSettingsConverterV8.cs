/*
 * Produces EVSE settings version 8 by stamping every EVSE entry in the array with LeakageDevice
 * set to the NoLeakageDevice name.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class EvseSettingsConverterV8 : IConversionTask
    {
        public string SettingsType => "EvsesSettings";
        public int OutputVersion => 8;
        public string Convert(string oldSettings)
        {
            JArray root = JArray.Parse(oldSettings);
            // An empty array passes through unchanged. An entry that is not an object throws on
            // the indexer write.
            foreach (var item in root)
            {
                item["LeakageDevice"] = LeakageDevice.NoLeakageDevice.ToString();
            }
            return JsonHelper.Serialize(root);
        }
    }
}
