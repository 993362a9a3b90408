/*
 * Holds one charging session's data in memory and maps it to and from PersistentChargingState.
 * From rebuilds a session from stored state and always marks it active. ToPersistent writes the
 * session back only while IsActive is true and returns null otherwise. Clone gives a shallow copy,
 * so the copy and the original share any reference-typed values.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread
{
    using Zenvibex.Charging.ChargePoint.Common.PersistentState;
    using Zenvibex.Charging.Common;
    using Zenvibex.Charging.Common.BE;
    using System;

    /// <summary>
    /// Charging session, which can be created from charging request, reservation or
    /// recovery from the power panel. It may exist for time beyond charging. Associated
    /// charging results are also obtained from the persistent charging session. Attribute IsActive
    /// indicated that charging is active and that charging results are updated. If that attribute
    /// is set to false, charging session object can be removed from memory.
    /// </summary>
    internal class ChargingSession
    {
        /// <summary>
        /// A new session starts inactive and in normal mode. Only From, or a caller setting
        /// IsActive, makes it active.
        /// </summary>
        public ChargingSession()
        {
            IsActive = false;
            ChargingMode = ChargingMode.Normal;
        }

        /// <summary>
        /// Equals to PersistentChargingState.ChargingSessionId key
        /// </summary>
        public long Id { get; set; }
        public int ConnectorId { get; set; }
        public bool IsActive { get; set; }

        public int? BackendId { get; set; }
        public IdTag IdTag { get; set; }

        /// <summary>
        /// This is stored as a string in the persistent state. A null value stays null in both
        /// directions.
        /// </summary>
        public IdTag? ParentIdTag { get; set; }
        public Phase3TotalUL MeterValueAtStart { get; set; }
        
        public ChargingMode ChargingMode { get; set; }
        
        public DateTime StartTimeUtc { get; set; }
        /// <summary>
        /// Neither From nor ToPersistent carries EndTimeUtc, DisconnectTime or ReservationId, so a
        /// session restored from persistent state has all three as null.
        /// </summary>
        public DateTime? EndTimeUtc { get; set; }
        public DateTime? DisconnectTime { get; set; }
        public DateTime ProposedDepartureTime { get; set; }
        public DateTime? SelectedDepartureTime { get; set; }

        public float PlannedVehicleCharged { get; set; }
        public float? PlannedEnergyConsumption { get; set; }
        public float KmPerKWh { get; set; }
        public long? ReservationId { get; set; }
        public int? EnergyLimitWh { get; set; }
        public TimeSpan? DurationLimit { get; set; }

        /// <summary>
        /// The stored IdTag string is wrapped in a new IdTag. The stored parent tag is only wrapped
        /// when it is not null, so a missing parent stays null.
        /// </summary>
        public static ChargingSession From(PersistentChargingState state)
            => new ChargingSession { 
                Id = state.ChargingSessionId,
                ConnectorId = state.ConnectorId,
                IsActive = true,
                BackendId = state.BackedChargingSessionId,
                IdTag = new IdTag(state.IdTag),
                ParentIdTag = state.ParentIdTag == null ? null : new IdTag(state.ParentIdTag),
                MeterValueAtStart = state.StartMeterValue,
                
                ChargingMode = state.ChargingMode,

                StartTimeUtc = state.StartTimeUtc,
                ProposedDepartureTime = state.ProposedDepartureTime,
                SelectedDepartureTime = state.SelectedDepartureTime,
                PlannedVehicleCharged = state.PlannedVehicleCharged,
                PlannedEnergyConsumption = state.PlannedEnergyConsumption,
                KmPerKWh = state.KmPerKWh,
                EnergyLimitWh = state.EnergyLimitWh,
                DurationLimit = state.DurationLimit
            };

        /// <summary>
        /// MemberwiseClone copies each field. Value-type and nullable fields become independent,
        /// while reference-typed fields point to the same objects as the original.
        /// </summary>
        public ChargingSession Clone()
            => (ChargingSession)MemberwiseClone();

        /// <summary>
        /// A null result means there is nothing to persist for an inactive session, so callers must
        /// handle null rather than expect an empty state.
        /// </summary>
        public PersistentChargingState? ToPersistent()
        {
            if (!IsActive)
                return null;

            // BackendId is written to BackedChargingSessionId, the same property From reads it
            // back from, so the round trip keeps the backend id.
            return new PersistentChargingState 
            {
                ChargingSessionId = this.Id,
                ConnectorId = ConnectorId,
                BackedChargingSessionId = this.BackendId,
                IdTag = IdTag.ToString(),
                ParentIdTag = ParentIdTag?.ToString(),
                StartMeterValue = MeterValueAtStart,
                ChargingMode = ChargingMode,
                StartTimeUtc = this.StartTimeUtc,
                ProposedDepartureTime = this.ProposedDepartureTime,
                SelectedDepartureTime = this.SelectedDepartureTime,
                PlannedVehicleCharged = this.PlannedVehicleCharged,
                PlannedEnergyConsumption = this.PlannedEnergyConsumption,
                KmPerKWh = this.KmPerKWh,
                EnergyLimitWh = this.EnergyLimitWh,
                DurationLimit = this.DurationLimit
            };
        }
    }
}
