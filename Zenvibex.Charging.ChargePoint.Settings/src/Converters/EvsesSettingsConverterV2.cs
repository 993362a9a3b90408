/*
 * Produces EVSE settings version 2 by renaming CustomMaxPowerKW to CustomMaxCurrent in the raw
 * text. It then sets the first connector's new value from its HardwareMaxCurrent. When the old
 * name is absent, it logs an error and returns the input untouched.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class EvsesSettingsConverterV2 : IConversionTask
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public string SettingsType => "EvsesSettings";
        public int OutputVersion => 2;

        public string Convert(string oldSettings)
        {
            string newSettings;
            // This is a plain text replace of the quoted name. Every EVSE and connector is
            // renamed, and so is any string value spelled the same way.
            if (oldSettings.Contains("\"CustomMaxPowerKW\""))
            {
                newSettings = oldSettings.Replace("\"CustomMaxPowerKW\"", "\"CustomMaxCurrent\"");
            }
            else
            {
                _log.Error($"Could not find CustomMaxPowerKW setting in old settings.");
                return oldSettings;
            }

            JArray root = JArray.Parse(newSettings);
            // Only EVSE 0, connector 0 gets a new value. An empty array or empty Connectors list
            // throws here.
            JToken connector = root[0]["Connectors"][0];

            int hardwareMaxCurrentA = connector.Value<int>("HardwareMaxCurrent");
            // Example: HardwareMaxCurrent 32 makes CustomMaxCurrent 32, discarding the number
            // carried over from the renamed key.
            connector["CustomMaxCurrent"] = hardwareMaxCurrentA;
            return JsonHelper.Serialize(root);
        }
    }
}
