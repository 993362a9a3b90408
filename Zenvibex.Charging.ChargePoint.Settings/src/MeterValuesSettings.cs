/*
 * Holds the meter-value reporting setup: one interval and one measurand list for aligned data, and
 * one of each for sampled data, each preset with defaults.
 */
using Zenvibex.Charging.Common.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class MeterValuesSettings
    {
        /// <summary>
        /// Defaults to five minutes, against one minute for the sampled interval.
        /// </summary>
        [RestartRequired]
        [SemicontTimeSpan(0, 5, 3600)]
        public TimeSpan AlignedDataInterval { get; set; } = TimeSpan.FromMinutes(5);

        [RestartRequired]
        [SemicontTimeSpan(0, 5, 1800)]
        public TimeSpan SampledDataInterval { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Each instance gets its own fresh array from the initializer, so editing one settings
        /// object's list does not touch another's. The default holds the same fifteen measurands as
        /// SampledData, none of them a Cluster_ or Building_ member.
        /// </summary>
        [EnumRange]
        public MeasurandType[] AlignedData { get; set; } = new[]
        {
            MeasurandType.Current_L1,
            MeasurandType.Current_L2,
            MeasurandType.Current_L3,
            MeasurandType.Energy_Active_Import_Register,
            MeasurandType.Frequency,
            MeasurandType.Power_Active_L1,
            MeasurandType.Power_Active_L2,
            MeasurandType.Power_Active_L3,
            MeasurandType.Power_Active_Total,
            MeasurandType.Power_Factor,
            MeasurandType.Temperature,
            MeasurandType.Voltage_L1,
            MeasurandType.Voltage_L2,
            MeasurandType.Voltage_L3,
            MeasurandType.Current_Offered
        };

        /// <summary>
        /// Defaults to a separate array with identical contents, so the two lists can be changed
        /// independently.
        /// </summary>
        [EnumRange]
        public MeasurandType[] SampledData { get; set; } = new[]
        {
            MeasurandType.Current_L1,
            MeasurandType.Current_L2,
            MeasurandType.Current_L3,
            MeasurandType.Energy_Active_Import_Register,
            MeasurandType.Frequency,
            MeasurandType.Power_Active_L1,
            MeasurandType.Power_Active_L2,
            MeasurandType.Power_Active_L3,
            MeasurandType.Power_Active_Total,
            MeasurandType.Power_Factor,
            MeasurandType.Temperature,
            MeasurandType.Voltage_L1,
            MeasurandType.Voltage_L2,
            MeasurandType.Voltage_L3,
            MeasurandType.Current_Offered
        };
    }
}
