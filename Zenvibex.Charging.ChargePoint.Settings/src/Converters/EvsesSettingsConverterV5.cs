/*
 * Produces EVSE settings version 5 by adding UseDifferentLimitForSinglePhaseCharging = false to
 * one connector only.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class EvsesSettingsConverterV5 : IConversionTask
    {
        public string SettingsType => "EvsesSettings";
        public int OutputVersion => 5;

        public string Convert(string oldSettings)
        {
            // Other EVSEs and connectors are not touched. An empty array throws on the index that
            // follows.
            JArray root = JArray.Parse(oldSettings);

            // EVSE 1, Connector 1
            root[0]["Connectors"][0]["UseDifferentLimitForSinglePhaseCharging"] = false;

            return JsonHelper.Serialize(root);
        }
    }
}
