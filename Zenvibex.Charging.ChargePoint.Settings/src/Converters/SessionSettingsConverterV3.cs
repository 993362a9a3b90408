/*
 * Produces session settings version 3 in two steps. First it renames MeterValuesStoreInterval to
 * EnergyConsumptionStoreInterval in the raw text. Then it ensures a default charging mode, an
 * energy store interval of 15 minutes and a power store interval of 1 minute.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    internal class SessionSettingsConverterV3 : IConversionTask
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public string SettingsType => "SessionSettings";
        public int OutputVersion => 3;

        public string Convert(string oldSettings)
        {
            if (oldSettings.Contains("\"MeterValuesStoreInterval\""))
            {
                // The rename happens before parsing so the interval stored under the old name
                // carries over to the new key.
                oldSettings = oldSettings.Replace("\"MeterValuesStoreInterval\"", "\"EnergyConsumptionStoreInterval\"");
            }

            // The parse sits outside the try, so malformed JSON reaches the caller. Failures while
            // adding properties are only logged, and the root is still serialized.
            JObject root = JObject.Parse(oldSettings);

            try
            {
                JsonHelper.SafelyAddProperty(root, _log, "DefaultChargingMode", "Fast");
                JsonHelper.SafelyAddProperty(root, _log, "EnergyConsumptionStoreInterval", "00:15:00");
                JsonHelper.SafelyAddProperty(root, _log, "PowerStoreInterval", "00:01:00");

            }
            catch (Exception ex)
            {
                _log.Error(ex, "");
            }

            return JsonHelper.Serialize(root);
        }
    }
}
