/*
 * Applies the same version-6 LoadGuard edit as the building-limits converter, but to the green
 * energy production JSON. It adds the LoadGuardType and the four-input CounterData block and keeps
 * every other value.
 */
using System;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.Common.PowerManagement.Settings.Converters
{
    internal class GreenEnergyProductionSettingsConverterV6 : IConversionTask
    {
        public string SettingsType => "GreenEnergyProductionSettings";

        public int OutputVersion => 6;

        public string Convert(string oldSettings)
        {
            var oldSettingsObj = JObject.Parse(oldSettings);

            // Requires a LoadGuard object in the input; its existing LoadGuardType and CounterData
            // keys are replaced.
            var loadGuardSettings = oldSettingsObj["LoadGuard"];
            loadGuardSettings["LoadGuardType"] = "Zenvibex"; // added in v6

            LoadGuardCounterData counterData = new LoadGuardCounterData();
            counterData.Inputs = LoadGuardCounterData.Algodue_UEM80_4D_Inputs();

            loadGuardSettings["CounterData"] = JObject.Parse(JsonHelper.Serialize(counterData));

            oldSettingsObj["LoadGuard"] = loadGuardSettings;

            return JsonHelper.Serialize(oldSettingsObj);
        }
    }
}
