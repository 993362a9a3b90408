/*
 * Carries a full slave status report: for each connector its state, measurements, current
 * setpoint, active charging session and the user's charging preferences, plus the device model.
 * The response's UpdateFailed flag reports whether the update failed.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class UpdateSlaveStatusRequest : RequestBase
    {
        public ConnectorStatusData[] Connectors;
        public string Model;
    }

    public class ConnectorStatusData
    {
        public Int32 ConnectorId;
        public ConnectorStateEnum Status;
        public Phase3 Current;
        public Phase3Total Power;
        public Phase3Total Consumption;
        public ChargingSession CurrentSession;
        public ChargingUserPreferences ChargingUserPreferences;
        public Int32 CurrentSetpoint;
    }

    /// <summary>
    /// Session data: start time, energy consumed so far, the phases the vehicle uses, its minimum
    /// and maximum current, and whether that maximum is known and the vehicle responds.
    /// </summary>
    public class ChargingSession
    {
        public DateTime StartTime;
        public Single ConsumedEnergy;
        public PhaseUsed PhaseUsedByVehicle;
        public Single VehicleMinCurrentA;
        public Single VehicleMaxCurrentA;
        public Boolean IsVehicleMaxCurrentKnown;
        public Boolean IsVehicleResponsive;
    }

    public class ChargingUserPreferences
    {
        public ChargingMode ChargingMode;
        public DateTime PlannedDepartureTime;
        /// <summary>
        /// Nullable, so a report can leave the planned energy unset.
        /// </summary>
        public Single? PlannedEnergyConsumption;
    }

    public class UpdateSlaveStatusResponse : ResponseBase
    {
        public Boolean UpdateFailed;
    }
}
