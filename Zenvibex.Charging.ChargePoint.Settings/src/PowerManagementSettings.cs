/*
 * Configures power management: status send intervals, primary and secondary master endpoints, a
 * fallback current and frequency-based limits.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class PowerManagementSettings
    {
        /// <summary>
        /// Defaults to 0 when not configured.
        /// </summary>
        public int MaxOutputCurrentWhenClusterCommFails { get; set; }

        /// <summary>
        /// Defaults to 30 seconds, against 2 seconds for ShortStatusSendInterval.
        /// </summary>
        [RestartRequired]
        public TimeSpan StatusSendInterval { get; set; } = new TimeSpan(0, 00, 30);

        [RestartRequired]
        public TimeSpan ShortStatusSendInterval { get; set; } = new TimeSpan(0, 0, 02);

        public MasterSettings PrimaryMaster { get; set; } = new MasterSettings();
        public MasterSettings SecondaryMaster { get; set; } = new MasterSettings();

        public FrequencyControl FrequencyControl { get; set; } = new FrequencyControl();

        /// <summary>
        /// This is a method rather than a property, so JSON serialization does not emit it. Only
        /// PrimaryMaster is checked, and a null PrimaryMaster yields false instead of throwing.
        /// </summary>
        public bool IsEnabled() => PrimaryMaster != null && PrimaryMaster.IsEnabled;
    }

    public class MasterSettings
    {
        public bool IsEnabled { get; set; }
        public string Address { get; set; } = "127.0.0.1";
    }

    public class FrequencyControl
    {
        [RestartRequired]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public FrequencyControlLimit[] Limits { get; set; } = new FrequencyControlLimit[0];
    }

    public class FrequencyControlLimit
    {
        [RestartRequired]
        public float LimitFrequency { get; set; }
        [RestartRequired]
        public TimeSpan StartAfter { get; set; }
        [RestartRequired]
        public TimeSpan StopAfter { get; set; }
        [RestartRequired]
        public TimeSpan MaxRandomDelay { get; set; }
        [RestartRequired]
        public int OutputCurrent { get; set; }
    }
}
