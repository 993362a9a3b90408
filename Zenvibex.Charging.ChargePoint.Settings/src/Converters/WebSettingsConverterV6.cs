/*
 * Produces web settings version 6 by setting RequireClientCertificate to false, overwriting any
 * stored value.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class WebSettingsConverterV6 : IConversionTask
    {
        public string SettingsType => "WebSettings";
        public int OutputVersion => 6;
        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);

            root["RequireClientCertificate"] = false;

            return JsonHelper.Serialize(root);
        }
    }
}
