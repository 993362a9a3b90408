/*
 * Names the measured quantities and the reading contexts used in settings. MeasurandType is
 * written to and read from JSON as strings through StringEnumConverter, so its text is what gets
 * stored. ReadingContext gives two of its three values a second name.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    /// <summary>
    /// Serializes as strings. Members with EnumMember use the dotted value shown, for example
    /// Current_L1 becomes "Current.L1", while Frequency and Temperature use their plain names.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MeasurandType
    {
        /// <summary>
        /// The dotted names must match exactly what is stored in configuration files. Renaming a
        /// member or changing its value breaks reading those files.
        /// </summary>
        [EnumMember(Value = "Current.L1")]
        Current_L1,
        [EnumMember(Value = "Current.L2")]
        Current_L2,
        [EnumMember(Value = "Current.L3")]
        Current_L3,
        [EnumMember(Value = "Current.Offered")]
        Current_Offered,
        [EnumMember(Value = "Energy.Active.Import.Register")]
        Energy_Active_Import_Register,
        /// <summary>
        /// Frequency has no EnumMember attribute, so it is written under its member name.
        /// </summary>
        Frequency,
        [EnumMember(Value = "Power.Active.Total")]
        Power_Active_Total,
        [EnumMember(Value = "Power.Active.L1")]
        Power_Active_L1,
        [EnumMember(Value = "Power.Active.L2")]
        Power_Active_L2,
        [EnumMember(Value = "Power.Active.L3")]
        Power_Active_L3,
        [EnumMember(Value = "Power.Factor")]
        Power_Factor,
        /// <summary>
        /// Like Frequency, this is written under its plain name, Temperature.
        /// </summary>
        Temperature,
        /// <summary>
        /// Voltage has only per-phase members and no total.
        /// </summary>
        [EnumMember(Value = "Voltage.L1")]
        Voltage_L1,
        [EnumMember(Value = "Voltage.L2")]
        Voltage_L2,
        [EnumMember(Value = "Voltage.L3")]
        Voltage_L3,
        /// <summary>
        /// The Cluster and Building groups share one layout: total and per-phase active power, then
        /// per-phase current, with no voltage members.
        /// </summary>
        [EnumMember(Value = "Cluster.Power.Active.Total")]
        Cluster_Power_Active_Total,
        [EnumMember(Value = "Cluster.Power.Active.L1")]
        Cluster_Power_Active_L1,
        [EnumMember(Value = "Cluster.Power.Active.L2")]
        Cluster_Power_Active_L2,
        [EnumMember(Value = "Cluster.Power.Active.L3")]
        Cluster_Power_Active_L3,
        [EnumMember(Value = "Cluster.Current.L1")]
        Cluster_Current_L1,
        [EnumMember(Value = "Cluster.Current.L2")]
        Cluster_Current_L2,
        [EnumMember(Value = "Cluster.Current.L3")]
        Cluster_Current_L3,
        [EnumMember(Value = "Building.Power.Active.Total")]
        Building_Power_Active_Total,
        [EnumMember(Value = "Building.Power.Active.L1")]
        Building_Power_Active_L1,
        [EnumMember(Value = "Building.Power.Active.L2")]
        Building_Power_Active_L2,
        [EnumMember(Value = "Building.Power.Active.L3")]
        Building_Power_Active_L3,
        [EnumMember(Value = "Building.Current.L1")]
        Building_Current_L1,
        [EnumMember(Value = "Building.Current.L2")]
        Building_Current_L2,
        /// <summary>
        /// This is the last member, with implicit value 28; appending new members after it leaves
        /// every earlier number unchanged.
        /// </summary>
        [EnumMember(Value = "Building.Current.L3")]
        Building_Current_L3
    }

    /// <summary>
    /// Implicit values start at zero: Sampled is 0, Aligned 1 and TransactionBegin 2.
    /// </summary>
    public enum ReadingContext
    {
        Sampled,
        Aligned,
        TransactionBegin,
        /// <summary>
        /// Aliases share a value, so SamplePeriodic and Sampled cannot be told apart once stored,
        /// and formatting gives one name for both.
        /// </summary>
        SamplePeriodic = Sampled,
        ClockAlignedDataInterval = Aligned
    }
}
