/*
 * Defines the requests that other threads post to the event thread and then wait on through
 * TaskInternalEvent, plus the parameter and result types they carry. Each task holds its inputs as
 * properties set once in the constructor. Its type argument fixes what the event thread hands back
 * with TaskFinished: a bool, a status enum, or a result object.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    /// <summary>
    /// Its status is fixed at construction, so answering a task means building a new result.
    /// </summary>
    public class ChangeAvailabilityTaskResult
    {
        public AvailabilityStatus AvailabilityStatus { get; }

        public ChangeAvailabilityTaskResult(AvailabilityStatus availabilityStatus)
        {
            AvailabilityStatus = availabilityStatus;
        }
    }

    /// <summary>
    /// Unlike ChangeAvailabilityTaskResult, both values stay settable after construction.
    /// </summary>
    public class RemoteStartTransactionTaskResult
    {
        public RemoteStartStopStatus RemoteStartStopStatus { get; set; }
        public string ReasonForRejection { get; set; }

        public RemoteStartTransactionTaskResult(RemoteStartStopStatus remoteStartStopStatus, string reasonForRejection)
        {
            RemoteStartStopStatus = remoteStartStopStatus;
            ReasonForRejection = reasonForRejection;
        }
    }

    /// <summary>
    /// Besides status and reason, it carries the connector the stop concerned, because the request
    /// names a transaction rather than a connector.
    /// </summary>
    public class RemoteStopTransactionResult
    {
        public int ConnectorId { get; set; }
        public RemoteStartStopStatus RemoteStartStopStatus { get; set; }
        public string ReasonForRejection { get; set; }

        public RemoteStopTransactionResult(int connectorId, RemoteStartStopStatus remoteStartStopStatus, string reasonForRejection)
        {
            ConnectorId = connectorId;
            RemoteStartStopStatus = remoteStartStopStatus;
            ReasonForRejection = reasonForRejection;
        }
    }

    /// <summary>
    /// A null BackendId applies to whichever session the EVSE runs; a null DepartureTime keeps the
    /// selected one.
    /// </summary>
    public class ChangeChargingModeParameters
    {
        public int EvseId { get; set; }
        public int? BackendId { get; set; }
        public ChargingMode ChargingMode { get; set; }
        public DateTime? DepartureTime { get; set; }
    }

    public class ChangeChargingRateParameters
    {
        public int EvseId { get; set; }
        public int? BackendId { get; set; }
        public float KmPerKWh { get; set; }
    }

    /// <summary>
    /// Built without an initial result, so Result stays null until TaskFinished(result) is called.
    /// The argument-less TaskFinished would complete it with null.
    /// </summary>
    public class ChangeAvailabilityTask : TaskInternalEvent<ChangeAvailabilityTaskResult>
    {
        public ChangeAvailabilityParams Parameters { get; }

        public ChangeAvailabilityTask(ChangeAvailabilityParams parameters)
        {
            Parameters = parameters;
        }
    }

    /// <summary>
    /// Result starts as false, the default for bool, so TaskFinished() without an argument reports
    /// false. Success has to be passed as TaskFinished(true).
    /// </summary>
    public class ChangeChargingModeTask : TaskInternalEvent<bool>
    {
        public ChangeChargingModeParameters Parameters { get; }

        public ChangeChargingModeTask(ChangeChargingModeParameters parameters)
        {
            Parameters = parameters;
        }
    }

    public class ChangeChargingRateTask : TaskInternalEvent<bool>
    {
        public ChangeChargingRateParameters Parameters { get; }

        public ChangeChargingRateTask(ChangeChargingRateParameters parameters)
        {
            Parameters = parameters;
        }
    }

    /// <summary>
    /// Result is null until the event thread answers, and it stays null if the waiter disposes the
    /// task first.
    /// </summary>
    public class RemoteStartTransactionTask : TaskInternalEvent<RemoteStartTransactionTaskResult>
    {
        public RemoteStartTransactionParams Parameters { get; }

        public RemoteStartTransactionTask(RemoteStartTransactionParams parameters)
        {
            Parameters = parameters;
        }
    }

    public class RemoteStopTransactionTask : TaskInternalEvent<RemoteStopTransactionResult>
    {
        public RemoteStopTransactionParams Parameters { get; }

        public RemoteStopTransactionTask(RemoteStopTransactionParams parameters)
        {
            Parameters = parameters;
        }
    }

    /// <summary>
    /// The reservation is addressed by the connector and the backend's reservation id. ParentIdTag
    /// is optional and may be null.
    /// </summary>
    public class ReserveNowTask : TaskInternalEvent<ReservationStatus>
    {
        public int ConnectorId { get; }
        public int BackendReservationId { get; }
        public IdTag IdTag { get; }
        public IdTag? ParentIdTag { get; }
        public DateTime Expiry { get; }

        public ReserveNowTask(int connectorId, int backendReservationId, IdTag idTag, IdTag? parentIdTag, DateTime expiry)
        {
            ConnectorId = connectorId;
            BackendReservationId = backendReservationId;
            IdTag = idTag;
            ParentIdTag = parentIdTag;
            Expiry = expiry;
        }
    }

    /// <summary>
    /// The same reservation id is cancelled by this task whether the backend asked for it or it
    /// expired; DueToExpiration tells the two apart.
    /// </summary>
    public class CancelReservationTask : TaskInternalEvent<bool>
    {
        public int ConnectorId { get; }
        public int BackendReservationId { get; }
        public bool DueToExpiration { get; }

        public CancelReservationTask(int connectorId, int backendReservationId, bool dueToExpiration)
        {
            ConnectorId = connectorId;
            BackendReservationId = backendReservationId;
            DueToExpiration = dueToExpiration;
        }
    }

    public class UnlockConnectorTask : TaskInternalEvent<UnlockStatus>
    {
        public int ConnectorId { get; }

        public UnlockConnectorTask(int connectorId)
        {
            ConnectorId = connectorId;
        }
    }

    /// <summary>
    /// Connector id 0 means every connector.
    /// </summary>
    public class TriggerMessageTask : TaskInternalEvent<TriggerMessageStatus>
    {
        public MessageTrigger Message { get; }
        public int ConnectorId { get; }

        /// <summary>
        /// The message to trigger is paired with its connector. A single connector and all
        /// connectors (id 0) travel in the same task.
        /// </summary>
        public TriggerMessageTask(MessageTrigger message, int connectorId)
        {
            Message = message;
            ConnectorId = connectorId;
        }
    }

    /// <summary>
    /// Needs both the backend transaction and the connector, unlike SetRequiredEnergyTask, whose
    /// transaction is optional. The limit is in watt-hours, so 20 kWh is passed as 20000.
    /// </summary>
    public class SetEnergyLimitTask : TaskInternalEvent<bool>
    {
        public int BackendTransactionId { get; }
        public int ConnectorId { get; }
        public int EnergyLimitWh { get; }

        public SetEnergyLimitTask(int backendTransactionId, int connectorId, int energyLimitWh)
        {
            BackendTransactionId = backendTransactionId;
            ConnectorId = connectorId;
            EnergyLimitWh = energyLimitWh;
        }
    }

    /// <summary>
    /// A null BackendTransactionId applies to any active session on the connector.
    /// </summary>
    public class SetRequiredEnergyTask : TaskInternalEvent<bool>
    {
        public int ConnectorId { get; }
        public int? BackendTransactionId { get; }
        public int EnergyLimitWh { get; }

        public SetRequiredEnergyTask(int connectorId, int? backendTransactionId, int energyLimitWh)
        {
            ConnectorId = connectorId;
            BackendTransactionId = backendTransactionId;
            EnergyLimitWh = energyLimitWh;
        }
    }

    /// <summary>
    /// Addressed by the backend transaction alone, with no connector. It carries an energy cap in
    /// watt-hours and a duration cap together.
    /// </summary>
    public class SetTxLimitsTask : TaskInternalEvent<bool>
    {
        public int BackendTransactionId { get; }
        public int EnergyLimitWh { get; }
        public TimeSpan DurationLimit { get; }

        public SetTxLimitsTask(int backendTransactionId, int energyLimitWh, TimeSpan durationLimit)
        {
            BackendTransactionId = backendTransactionId;
            EnergyLimitWh = energyLimitWh;
            DurationLimit = durationLimit;
        }
    }

    /// <summary>
    /// Stops the session on a connector; a null session id stops whichever session runs there.
    /// </summary>
    public class StopChargingTask : TaskInternalEvent<bool>
    {
        public int ConnectorId { get; }
        /// <summary>
        /// A long, unlike the int backend ids used by the other tasks.
        /// </summary>
        public long? ChargingSessionId { get; }
        public ChargingSessionStopReason Reason { get; }

        public StopChargingTask(int connectorId, long? chargingSessionId, ChargingSessionStopReason reason)
        {
            ConnectorId = connectorId;
            ChargingSessionId = chargingSessionId;
            Reason = reason;
        }
    }

    /// <summary>
    /// Collects the status of every connector for power management: each EVSE adds its
    /// connectors to Result.
    /// </summary>
    public class ConnectorStatusForPowerMgmtTask : TaskInternalEvent<List<ConnectorStatusData>>
    {
        /// <summary>
        /// Starts with an empty list rather than null, so each EVSE can append to Result without a
        /// null check. The argument-less TaskFinished() then completes with the list as filled.
        /// </summary>
        public ConnectorStatusForPowerMgmtTask() : base(new List<ConnectorStatusData>())
        {
        }
    }
}
