/*
 * Produces version 7 by replacing the VendorMessages list with a single default entry and writing
 * AuthorizationKey. Both keys are set whatever they held before.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class CentralSystemCommunicationSettingsConverterV7 : IConversionTask
    {
        public string SettingsType => "CentralSystemCommunicationSettings";
        public int OutputVersion => 7;
        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);
            root["VendorMessages"] = JArray.Parse(JsonHelper.Serialize(new[] { VendorMessageEnum.Zenvibex }));
            // Assigning null through the JObject indexer stores the key with a JSON null value
            // instead of removing it.
            root["AuthorizationKey"] = null;

            return JsonHelper.Serialize(root);
        }
    }
}
