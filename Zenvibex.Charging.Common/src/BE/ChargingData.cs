using System;

namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Live working state of one session, separate from the stored ChargingSession.
    /// </summary>
    public class ChargingData
    {
        public long ChargingSessionId { get; set; }

        public ChargingMode ChargingMode { get; set; }

        // when is the user planning to get back to the car
        public DateTime ProposedDepartureTime { get; set; }

        // only set when the user selects a time manually
        public DateTime? SelectedDepartureTime { get; set; }

        /// <summary>
        /// The departure time mode is stored next to both times; PlannedDepartureTime does not read
        /// it.
        /// </summary>
        public DepartureTimeMode DepartureTimeMode { get; set; }

        public DateTime StartTimeUtc { get; set; }

        /// <summary>
        /// Null while the session is still running.
        /// </summary>
        public DateTime? EndTimeUtc { get; set; }

        // user vehicle
        public float KmPerKWh { get; set; }

        // when the user plans to get back to the car
        public DateTime PlannedDepartureTime =>
            SelectedDepartureTime ?? ProposedDepartureTime;

        // calculated
        public float OutputPowerOnConnectorKw => Utils.ToKw(TargetCurrentOnConnector, PhaseUsed);

        // the maximum current we can deliver to this connector
        // don't set it, we set it inside charging logic
        public float MaxCurrentOnConnector { get; set; }

        // actual current that we are delivering to the connector at the moment
        public int TargetCurrentOnConnector { get; set; }

        /// <summary>
        /// Together with TargetCurrentOnConnector this feeds OutputPowerOnConnectorKw, which is
        /// worked out again on every read.
        /// </summary>
        public PhaseUsed PhaseUsed { get; set; }

        // metervalue at the start of the charging session
        public ulong MeterValueAtStart { get; set; }

        /// <summary>
        /// All three start as false until set.
        /// </summary>
        public bool IsActive { get; set; } = false;
        public bool IsCableInCar { get; set; } = false;
        public bool IsCableInCharger { get; set; } = false;
    }
}
