using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Common.PersistentState
{
    /// <summary>
    /// What the charge point keeps across restarts (state/zenvibex/PersistentState.json).
    /// </summary>
    public class PersistentChargePointState
    {
        public DateTime Timestamp;
        public ProductionState ProductionState;
        public DateTime ChargerStartTime;
        public TimeSpan ChargerTotalOperatingTime;
        public List<PersistentEvseState> Evses = new List<PersistentEvseState>();
        public PersistentLoggingState Logging = new PersistentLoggingState();

        /// <summary>
        /// A deep copy, so changes to it reach the saved state only through Save.
        /// </summary>
        public PersistentChargePointState Clone()
        {
            var clone = (PersistentChargePointState)MemberwiseClone();
            clone.Evses = Evses.Select(e => e.Clone()).ToList();
            clone.Logging = Logging.Clone();
            return clone;
        }
    }

    public class PersistentEvseState
    {
        public int EvseId;
        public bool Inoperative;
        public TimeSpan TotalOperatingTime;
        /// <summary>
        /// The session running on the EVSE; null when none runs.
        /// </summary>
        public PersistentChargingState CurrentCharging;

        public PersistentEvseState Clone()
        {
            var clone = (PersistentEvseState)MemberwiseClone();
            clone.CurrentCharging = CurrentCharging?.Clone();
            return clone;
        }
    }

    /// <summary>
    /// A running charging session as saved, so it can be restored after a power loss.
    /// </summary>
    public class PersistentChargingState
    {
        public long ChargingSessionId;
        public int ConnectorId;
        public int? BackedChargingSessionId;
        public string IdTag;
        public string ParentIdTag;
        public Phase3TotalUL StartMeterValue;
        public ChargingMode ChargingMode;
        public DateTime StartTimeUtc;
        public DateTime ProposedDepartureTime;
        public DateTime? SelectedDepartureTime;
        public float PlannedVehicleCharged;
        public float? PlannedEnergyConsumption;
        public float KmPerKWh;
        public int? EnergyLimitWh;
        public TimeSpan? DurationLimit;
        /// <summary>
        /// When the power was lost while the session ran; null otherwise.
        /// </summary>
        public DateTime? PowerLossTimeStamp;

        public PersistentChargingState Clone()
        {
            return (PersistentChargingState)MemberwiseClone();
        }
    }

    public class PersistentLoggingState
    {
        public LoggingLevel DefaultLevel = LoggingLevel.Info;
        public LoggingLevel TemporaryLevel = LoggingLevel.Debug;

        public bool TemporarilyIncrease = false;
        public DateTime EndOfTemporarilyIncreasedLogsUtc;

        /// <summary>
        /// The temporary level until its end time has passed, the default level after it.
        /// </summary>
        public LoggingLevel CurrentLevel
        {
            get
            {
                if (EndOfTemporarilyIncreasedLogsUtc < DateTime.UtcNow)
                {
                    TemporarilyIncrease = false;
                }

                return TemporarilyIncrease ? TemporaryLevel : DefaultLevel;
            }
        }

        public PersistentLoggingState Clone()
        {
            return (PersistentLoggingState)MemberwiseClone();
        }
    }
}
