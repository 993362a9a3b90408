using Zenvibex.Charging.ChargePoint.Settings;

namespace Drivers.Tests
{
    internal static class TestSettings
    {
        /// <summary>
        /// Default settings with one EVSE holding connector 1, made the process-wide settings.
        /// </summary>
        public static ChargePointSettings Create()
        {
            var settings = new ChargePointSettings();
            settings.Evses.Add(new EvseSettings(1, ""));
            ChargePointSettingsProvider.SetTestSettings(settings);
            return settings;
        }
    }
}
