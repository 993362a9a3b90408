/*
 * Temperature control settings: read-only heater and fan presence flags, cold-start limits, a
 * control band and alarm thresholds.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class TemperatureControlSettings
	{
        [Readonly]
        public bool HeaterInstalled { get; set; }

        [Readonly]
        public bool FanInstalled { get; set; }

        /// <summary>
        /// Every numeric value here defaults to 0, since none has an initializer.
        /// </summary>
        [RestartRequired]
        public int ColdStartMaxHeatTimeSec { get; set; }
        [RestartRequired]
        public float ColdStartMinTemperature { get; set; }
        [RestartRequired]
        public float ControlMinTemperature { get; set; }
        [RestartRequired]
        public float ControlMaxTemperature { get; set; }

        [RestartRequired]
        public float AlarmMinTemperature { get; set; }
        [RestartRequired]
        public float AlarmMaxTemperature { get; set; }
    }
}
