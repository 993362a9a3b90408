/*
 * Describes a user's vehicle: make and model names, charging limits in current and phases, range,
 * battery capacity, consumption efficiency, preferred charging standard and audit fields. It is
 * serialized with Newtonsoft.Json under camelCase keys.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.Common.BE
{
    public class UserVehicle
    {
        [JsonProperty("userVehicleId")] public long UserVehicleId;

        [JsonProperty("userId")] public long UserId;

        [JsonProperty("brandName")] public string BrandName;

        [JsonProperty("modelName")] public string ModelName;

        [JsonProperty("modelVersionName")] public string ModelVersionName;

        /// <summary>
        /// A plain flag; MinCurrent, MaxCurrent and NumberOfPhases are non-nullable and hold values
        /// either way.
        /// </summary>
        [JsonProperty("hasCustomSettings")] public bool HasCustomSettings;
        [JsonProperty("minCurrent")] public int MinCurrent;

        [JsonProperty("maxCurrent")] public int MaxCurrent;

        [JsonProperty("numberOfPhases")] public int NumberOfPhases;

        [JsonProperty("maximumRange")] public int MaximumRange;

        [JsonProperty("batteryCapacity")] public float BatteryCapacity;

        [JsonProperty("supportsIEC15118")] public bool SupportsIEC15118;

        [JsonProperty("preferredChargingStandard")]
        public ChargingStandard PreferredChargingStandard;

        /// <summary>
        /// ChargingData has a KmPerKWh property of the same float type.
        /// </summary>
        [JsonProperty("kmPerKWh")] public float KmPerKWh;

        [JsonProperty("insertedTime")] public DateTime InsertedTime;

        /// <summary>
        /// A non-nullable long here, unlike the nullable InsertedByOperatorId on User, Operator and
        /// UserIdentification.
        /// </summary>
        [JsonProperty("insertedByOperatorId")] public long InsertedByOperatorId;

        [JsonProperty("deletedTime")] public DateTime? DeletedTime;

        [JsonProperty("deletedByOperatorId")] public long? DeletedByOperatorId;

        [JsonProperty("deleted")] public bool Deleted;
    }
}
