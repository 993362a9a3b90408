using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    /// <summary>
    /// A snapshot of all connector states read from the controller; the event thread turns it into
    /// ConnectorInternalEvents by comparing it with the previous snapshot.
    /// </summary>
    public class ConnectorStatusChangedInternalEvent : InternalEvent
    {
        public ConnectorState[] States { get; }

        public ConnectorStatusChangedInternalEvent(ConnectorState[] states)
        {
            States = states;
        }
    }

    /// <summary>
    /// What changed on one connector (SubEvents) and the connector's new state (Details).
    /// </summary>
    public class ConnectorInternalEvent : InternalEvent
    {
        public List<ConnectorEventType> SubEvents { get; }
        public ConnectorState Details { get; }
        public int ConnectorId => Details.ConnectorId;

        public ConnectorInternalEvent(List<ConnectorEventType> subEvents, ConnectorState details)
        {
            SubEvents = subEvents;
            Details = details;
        }
    }

    /// <summary>
    /// A limit for a connector's output from one source. Current is in the Unit given; null lifts
    /// the limit of that source.
    /// </summary>
    public struct Setpoint
    {
        public SetpointSource Source;
        public int? Current;
        public ChargingRateUnitType Unit;

        public Setpoint(SetpointSource source, int? current, ChargingRateUnitType unit)
        {
            Source = source;
            Current = current;
            Unit = unit;
        }
    }

    public class ConnectorMaxOutputInternalEvent : InternalEvent
    {
        public int ConnectorId { get; }
        public Setpoint Setpoint { get; }

        /// <summary>
        /// An ampere limit from power management.
        /// </summary>
        public ConnectorMaxOutputInternalEvent(int connectorId, int? maxOutput)
            : this(connectorId, maxOutput, ChargingRateUnitType.A, SetpointSource.SmartCluster)
        {
        }

        /// <summary>
        /// A limit from the charging profiles.
        /// </summary>
        public ConnectorMaxOutputInternalEvent(int connectorId, int? maxOutput, ChargingRateUnitType unit)
            : this(connectorId, maxOutput, unit, SetpointSource.ChargingProfiles)
        {
        }

        [JsonConstructor]
        public ConnectorMaxOutputInternalEvent(int connectorId, int? maxOutput, ChargingRateUnitType unit, SetpointSource source)
        {
            ConnectorId = connectorId;
            Setpoint = new Setpoint(source, maxOutput, unit);
        }
    }

    public class MeasureMaxCurrentInternalEvent : InternalEvent
    {
        public int ConnectorId { get; }
        public float MaxCurrent { get; }

        public MeasureMaxCurrentInternalEvent(int connectorId, float maxCurrent)
        {
            ConnectorId = connectorId;
            MaxCurrent = maxCurrent;
        }
    }

    /// <summary>
    /// The meter of an EVSE measured current above the consumption threshold.
    /// </summary>
    public class CurrentDetectedInternalEvent : InternalEvent
    {
        public int EvseId { get; }
        public float Current { get; }

        public CurrentDetectedInternalEvent(int evseId, float current)
        {
            EvseId = evseId;
            Current = current;
        }
    }

    public class ChargingLimitsDiscoveredInternalEvent : InternalEvent
    {
        public int ConnectorId { get; }

        public ChargingLimitsDiscoveredInternalEvent(int connectorId)
        {
            ConnectorId = connectorId;
        }
    }

    public class OvercurrentDetectedInternalEvent : InternalEvent
    {
        public int ConnectorId { get; }
        public string Description { get; }

        public OvercurrentDetectedInternalEvent(int connectorId, string description)
        {
            ConnectorId = connectorId;
            Description = description;
        }
    }

    public class EnergyLimitReachedInternalEvent : InternalEvent
    {
        public int ConnectorId { get; }

        public EnergyLimitReachedInternalEvent(int connectorId)
        {
            ConnectorId = connectorId;
        }
    }

    public class SessionTimeLimitReachedInternalEvent : InternalEvent
    {
        public int ConnectorId { get; }

        public SessionTimeLimitReachedInternalEvent(int connectorId)
        {
            ConnectorId = connectorId;
        }
    }

    public class StopChargingInternalEvent : InternalEvent
    {
        public int EvseId { get; }
        public ChargingSessionStopReason Reason { get; }

        public StopChargingInternalEvent(int evseId, ChargingSessionStopReason reason)
        {
            EvseId = evseId;
            Reason = reason;
        }
    }

    /// <summary>
    /// A null BackendId applies to whichever session the EVSE runs.
    /// </summary>
    public class ChargingModeChangedInternalEvent : InternalEvent
    {
        public int EvseId { get; }
        public int? BackendId { get; }
        public ChargingMode Mode { get; }

        public ChargingModeChangedInternalEvent(int evseId, int? backendId, ChargingMode mode)
        {
            EvseId = evseId;
            BackendId = backendId;
            Mode = mode;
        }
    }

    /// <summary>
    /// EVSE id 0 addresses every EVSE and a null BackendId any session. A proposed time comes from
    /// power management or the display's proposal; otherwise the time was chosen.
    /// </summary>
    public class DepartureTimeChangedInternalEvent : InternalEvent
    {
        public int EvseId { get; }
        public int? BackendId { get; }
        public DateTime DepartureTime { get; }
        public bool IsProposed { get; }

        public DepartureTimeChangedInternalEvent(int connectorId, int? chargingSessionId, DateTime departureTime, bool calledByMaster = false)
        {
            EvseId = connectorId;
            BackendId = chargingSessionId;
            DepartureTime = departureTime;
            IsProposed = calledByMaster;
        }
    }
}
