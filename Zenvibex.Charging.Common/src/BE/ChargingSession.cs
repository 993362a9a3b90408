/*
 * Holds one charging session as serialized with Newtonsoft.Json. It records timestamps for
 * parking, connection and charging, meter readings, and energy and cost figures. It links to an
 * authorization, a reservation, a user and a vehicle, and has two flags for sending to the primary
 * and secondary masters. Among the times, only VehicleConnectedTime and ChargingStartedTime are
 * non-nullable; the others can be absent.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
    public class ChargingSession
    {
        [JsonProperty("chargingSessionId")] public long ChargingSessionId;

        [JsonProperty("connectorId")] public int ConnectorId;

        [JsonProperty("identificationCode")] public string IdentificationCode;

        [JsonProperty("parkingStartedTime")] public DateTime? ParkingStartedTime;
        [JsonProperty("vehicleConnectedTime")] public DateTime VehicleConnectedTime;

        [JsonProperty("chargingStartedTime")] public DateTime ChargingStartedTime;

        [JsonProperty("chargingEndedTime")] public DateTime? ChargingEndedTime;

        [JsonProperty("vehicleDisconnectedTime")]
        public DateTime? VehicleDisconnectedTime;

        [JsonProperty("parkingEndedTime")] public DateTime? ParkingEndedTime;

        /// <summary>
        /// Serialized under the key timeSpentCharging, not a name that matches the field, so JSON
        /// consumers must use that key.
        /// </summary>
        [JsonProperty("timeSpentCharging")] public TimeSpan? ChargingDuration;

        /// <summary>
        /// Raw meter readings as unsigned longs; both are nullable, so a difference between them
        /// needs both values present.
        /// </summary>
        [JsonProperty("meterValueStart")] public ulong? MeterValueStart;

        [JsonProperty("meterValueEnd")] public ulong? MeterValueEnd;

        [JsonProperty("activeEnergyConsumed")] public float? ActiveEnergyConsumed;

        [JsonProperty("maxSessionPower")] public float? MaxSessionPower;

        [JsonProperty("chargingSessionStatus")]
        public ChargingSessionStatus? ChargingSessionStatus;

        [JsonProperty("chargingAuthorizationId")]
        public long? ChargingAuthorizationId;

        [JsonProperty("chargingReservationId")]
        public long? ChargingReservationId;

        [JsonProperty("userId")] public long? UserId;

        [JsonProperty("userIdentificationId")] public long? UserIdentificationId;

        [JsonProperty("userVehicleId")] public long? UserVehicleId;
        /// <summary>
        /// These measured values are nullable, while the matching MinCurrent, MaxCurrent and
        /// NumberOfPhases on UserVehicle are non-nullable ints.
        /// </summary>
        [JsonProperty("vehicleMeasuredMinCurrent")] public int? VehicleMeasuredMinCurrent;

        [JsonProperty("vehicleMeasuredMaxCurrent")]
        public int? VehicleMeasuredMaxCurrent;

        [JsonProperty("vehicleMeasuredNumberOfPhases")]
        public int? VehicleMeasuredNumberOfPhases;

        [JsonProperty("chargingMode")] public ChargingMode? ChargingMode;

        /// <summary>
        /// Both departure times are nullable here, whereas ChargingData holds ProposedDepartureTime
        /// as a non-nullable value.
        /// </summary>
        [JsonProperty("selectedDepartureTime")]
        public DateTime? SelectedDepartureTime;

        [JsonProperty("proposedDepartureTime")]
        public DateTime? ProposedDepartureTime;

        [JsonProperty("requiredEnergy")] public float? RequiredEnergy;

        [JsonProperty("chargingSessionStopReason")]
        public ChargingSessionStopReason? ChargingSessionStopReason;

        [JsonProperty("energyCosts")]
        public float? EnergyCosts;

        [JsonProperty("gridConnectionCosts")]
        public float? GridConnectionCosts;

        [JsonProperty("powerManagementSavings")]
        public float?
            PowerManagementSavings;

        [JsonProperty("powerManagementOverloadInterventions")]
        public int? PowerManagementOverloadInterventions;

        [JsonProperty("backendTransactionId")]
        public int? BackendTransactionId;

        /// <summary>
        /// Plain bools that default to false, so a session deserialized without these keys counts
        /// as not sent to either master.
        /// </summary>
        [JsonProperty("sentToPrimaryMaster")] public bool SentToPrimaryMaster;
        [JsonProperty("sentToSecondaryMaster")] public bool SentToSecondaryMaster;
    }
}
