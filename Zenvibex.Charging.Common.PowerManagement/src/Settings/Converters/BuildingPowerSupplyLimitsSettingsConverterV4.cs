/*
 * Brings the BuildingPowerSupplyLimits settings to version 4 by ignoring the old JSON and
 * serializing a default instance, which resets every value.
 */
using System;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings.Converters
{
    internal class BuildingPowerSupplyLimitsSettingsConverterV4 : IConversionTask
    {
        public string SettingsType => "BuildingPowerSupplyLimits";
        public int OutputVersion => 4;

        public string Convert(string oldSettings)
        {
            return JsonHelper.Serialize(new BuildingPowerSupplyLimitsSettings());
        }
    }
}
