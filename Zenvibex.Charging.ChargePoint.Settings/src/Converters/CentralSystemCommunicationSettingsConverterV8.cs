/*
 * Produces version 8 by setting two Client flags to false, overwriting any earlier values. If
 * Client is absent, the indexer write throws a NullReferenceException that nothing here catches.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;
using System;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class CentralSystemCommunicationSettingsConverterV8 : IConversionTask
    {
        public string SettingsType => "CentralSystemCommunicationSettings";
        public int OutputVersion => 8;
        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);
            JToken client = root["Client"];

            client["ObeyOcppInfoFieldLength"] = false;
            client["WebSocketSendNullValues"] = false;

            return JsonHelper.Serialize(root);
        }
    }
}
