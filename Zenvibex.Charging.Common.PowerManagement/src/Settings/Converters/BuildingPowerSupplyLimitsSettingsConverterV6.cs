/*
 * Upgrades the building-limits JSON to version 6 by editing the parsed tree. The nested LoadGuard
 * object gets a fixed LoadGuardType and a CounterData block holding the four-input register map;
 * the rest passes through unchanged.
 */
using System;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.Common.PowerManagement.Settings.Converters
{
    internal class BuildingPowerSupplyLimitsSettingsConverterV6 : IConversionTask
    {
        public string SettingsType => "BuildingPowerSupplyLimitsSettings";

        public int OutputVersion => 6;

        public string Convert(string oldSettings)
        {
            var oldSettingsObj = JObject.Parse(oldSettings);

            // Expects a LoadGuard object in the old JSON; any LoadGuardType or CounterData already
            // there is overwritten.
            var loadGuardSettings = oldSettingsObj["LoadGuard"];
            loadGuardSettings["LoadGuardType"] = "Zenvibex"; // added in v6

            LoadGuardCounterData counterData = new LoadGuardCounterData();
            counterData.Inputs = LoadGuardCounterData.Algodue_UEM80_4D_Inputs();

            // Serializes, then reparses, so the data can be assigned into the tree as a JToken.
            loadGuardSettings["CounterData"] = JObject.Parse(JsonHelper.Serialize(counterData));
            
            oldSettingsObj["LoadGuard"] = loadGuardSettings;

            return JsonHelper.Serialize(oldSettingsObj);
        }
    }
}
