/*
 * Builds DiagnosticEvent records and passes each to the base EventQueue through Enqueue. Each
 * method fills every field itself, so callers never build a DiagnosticEvent directly; the
 * status-change methods tag records DiagnosticEventType.StatusChange and the rest tag them Event.
 * Charge-point-wide and other events use connector 0 and no session id.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents
{
    public class DiagnosticEventQueue : EventQueue<DiagnosticEvent>, IDiagnosticEventQueue
    {
        public DiagnosticEventQueue() : base(true)
        {
        }

        /// <summary>
        /// Records a status change with the raw reason as Details and no event type.
        /// </summary>
        public void EnqueueStatusChange(int connectorId, string status, string reason, long? internalChargingSessionId = null)
        {
            var e = new DiagnosticEvent()
            {
                ConnectorId = connectorId,
                Details = reason,
                InternalChargingSessionId = internalChargingSessionId,
                Status = status,
                Type = null,
                DiagnosticEventType = DiagnosticEventType.StatusChange
            };

            base.Enqueue(e);
        }

        /// <summary>
        /// Records a transition: Details is composed from the old status and reason, e.g. oldStatus
        /// "Available" and reason "Plugged" give "PreviousStatus: Available, Reason: Plugged",
        /// while Status holds the new status and Type the optional event type.
        /// </summary>
        public void EnqueueStatusChange(int connectorId, string oldStatus, string newStatus, string reason, long? internalChargingSessionId = null, EventTypeEnum? eventType = null)
        {            
            var e = new DiagnosticEvent()
            {
                ConnectorId = connectorId,
                Details = $"PreviousStatus: {oldStatus}, Reason: {reason}",
                InternalChargingSessionId = internalChargingSessionId,
                Status = newStatus,
                Type = eventType,
                DiagnosticEventType = DiagnosticEventType.StatusChange
            };
            base.Enqueue(e);
        }

        /// <summary>
        /// Records a charge-point-level event: the connector is fixed at 0 and no session id is
        /// attached.
        /// </summary>
        public void EnqueueChargePointEvent(EventTypeEnum eventTypeEnum, string details, string status = null)
        {
            var e = new DiagnosticEvent()
            {
                ConnectorId = 0,
                Details = details,
                InternalChargingSessionId = null,
                Status = status,
                Type = eventTypeEnum,
                DiagnosticEventType = DiagnosticEventType.Event
            };

            base.Enqueue(e);
        }

        /// <summary>
        /// Records a per-connector event; with every default it yields connector 0, empty Details,
        /// a null Status and no session id.
        /// </summary>
        public void EnqueueEvseEvent(EventTypeEnum eventTypeEnum, string details = "", string status = null, int connectorId = 0, long? internalChargingSessionId = null)
        {
            var e = new DiagnosticEvent()
            {
                ConnectorId = connectorId,
                Details = details,
                InternalChargingSessionId = internalChargingSessionId,
                Status = status,
                Type = eventTypeEnum,
                DiagnosticEventType = DiagnosticEventType.Event
            };

            base.Enqueue(e);
        }

        /// <summary>
        /// Same as EnqueueChargePointEvent except that Status is always null.
        /// </summary>
        public void EnqueueOtherEvent(EventTypeEnum eventTypeEnum, string details)
        {
            var e = new DiagnosticEvent()
            {
                ConnectorId = 0,
                Details = details,
                InternalChargingSessionId = null,
                Status = null,
                Type = eventTypeEnum,
                DiagnosticEventType = DiagnosticEventType.Event
            };

            base.Enqueue(e);
        }
    }
}
