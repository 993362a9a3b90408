/*
 * Produces version 6 by forcing two ChargerServer values: no client certificate, and the
 * "Ethernet" name of SOAPDynamicIPInterfaceEnum. Existing values are overwritten, and a missing
 * ChargerServer throws to the caller.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class CentralSystemCommunicationSettingsConverterV6 : IConversionTask
    {
        public string SettingsType => "CentralSystemCommunicationSettings";
        public int OutputVersion => 6;
        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);
            JToken chargerSever = root["ChargerServer"];

            chargerSever["RequireClientCertificate"] = false;
            chargerSever["SOAPDynamicIPInterface"] = "Ethernet";

            return JsonHelper.Serialize(root);
        }
    }
}
