/*
 * Holds one connector's state: identity, phase use, vehicle current limits, measured and smoothed
 * current, power and energy, arrival and departure times, charging targets and a per-connector
 * schedule. Clone makes a copy with its own Schedule list, so schedule edits on either side stay
 * apart. ToString renders the whole state as an indented multi-line report. ConnectorState lists
 * the possible states, three of them as aliases of others.
 */
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class ConnectorStatus
    {
        public ConnectorIdentity ConnectorIdentity;
        public PhaseUsed Phase;
        public bool IsResponsive;
        public double VehicleMinCurrentA;
        public double VehicleMaxCurrentA;
        public ConnectorState State;
        public ConnectorStateEnum ConnectorState;
        public Phase3 Current;
        public SmoothPhase3 SmoothCurrent;
        public Phase3Total Power;
        public Phase3Total Consumption;
        public Phase3Total DeltaConsumption;
        public DateTime Arrival;
        public DateTime PlannedDeparture;
        public DateTime ExcludeSuspendedAfter;
        public DateTime KeepIgnoredTill;
        public double RequiredCharge;

        /// <summary>
        /// Computed on each read, not stored: RequiredCharge × 230 / 3,600,000, so 36,000 gives
        /// 2.3, which ToString prints with a kWh label.
        /// </summary>
        public double RequiredEnergy => RequiredCharge * 230 / 3_600_000.0;
        /// <summary>
        /// Priority is left out of JSON output.
        /// </summary>
        [JsonIgnore]
        public int Priority;
        public bool IsCritical;
        public bool IsMaxCurrentKnown;
        public double Target;
        public double LastTarget;
        public int? LastTargetSent;

        /// <summary>
        /// Starts as an empty list; Clone copies its entries into a new list.
        /// </summary>
        public List<double> Schedule = new List<double>();

        /// <summary>
        /// Scales Phase.Unit() by Target cast to float; it is computed on read and left out of
        /// JSON.
        /// </summary>
        [JsonIgnore]
        public Phase3 TargetCurrent => (float)Target * Phase.Unit();

        public int LocalTarget;

        public DateTime LastUpdate;

        public ConnectorStatus Clone()
        {
            // MemberwiseClone copies every field shallowly, so any reference-typed field other
            // than Schedule is shared with the original.
            var clone = (ConnectorStatus)MemberwiseClone();
            clone.ConnectorIdentity = ConnectorIdentity;
            clone.Schedule = new List<double>(Schedule);
            return clone;
        }

        public override string ToString()
        {
            var critical = IsCritical ? "  Critical" : "";
            var known = IsMaxCurrentKnown ? "  Known" : "  Unknown";
            var  unAvaivalble = IsResponsive ? "" : " [Unresponsive]";

            var phase = Phase.ToString();
            // An unset (default) DateTime becomes null so the report shows it blank instead of the
            // minimum date.
            var excludeAfter = ExcludeSuspendedAfter != default ? ExcludeSuspendedAfter : (DateTime?)null;
            var ignoredTill = KeepIgnoredTill != default ? KeepIgnoredTill : (DateTime?)null;

            return $"\n  {ConnectorIdentity}" +
                $"\n    State:           {State} {{{ConnectorState}}}{unAvaivalble}" +
                $"\n    Target:          {Target} A  Last: {LastTarget} A" +
                $"\n    Current:         {Current} A  Smoothed: {SmoothCurrent} A" +
                $"\n    Vehicle Limits:  Min: {VehicleMinCurrentA} A  Max: {VehicleMaxCurrentA} A{known}" +
                $"\n    Phase:           {phase}" +
                $"\n    Arrival:         {Arrival}  PlannedDeparture: {PlannedDeparture}" +
                $"\n    Required Energy: {RequiredEnergy} kWh{critical}" +
                $"\n    Exclude after:   {excludeAfter}" +
                $"\n    Ignored till:    {ignoredTill}" +
                $"\n    Schedule:        {JsonConvert.SerializeObject(Schedule)}";
        }
    }

    /// <summary>
    /// NotPlugged, Active and Ignored reuse the values of Excluded, Charging and Suspending, so
    /// code cannot tell an alias from its original and the name shown in output may be either.
    /// </summary>
    public enum ConnectorState
    {
        Charging,
        Suspending,
        MeasuringMaxCurrent,
        Excluded,
        Blocked,
        Initializing,
        NotPlugged = Excluded,
        Active = Charging,
        Ignored = Suspending,
    }
}
