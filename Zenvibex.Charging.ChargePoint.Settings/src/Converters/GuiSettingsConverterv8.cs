/*
 * Produces GUI settings version 8 by writing a SupportData object with an empty phone number and
 * URL, replacing any earlier one.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    internal class GuiSettingsConverterV8 : IConversionTask
    {
        public string SettingsType => "GuiSettings";
        public int OutputVersion => 8;

        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);
            var supportData = new SupportData { PhoneNumber = "", Url = "" };
            // The serialize-then-parse round trip turns the typed object into a JObject that can
            // be placed in the tree.
            root["SupportData"] = JObject.Parse(JsonHelper.Serialize(supportData));
            return JsonHelper.Serialize(root);
        }
    }
}
