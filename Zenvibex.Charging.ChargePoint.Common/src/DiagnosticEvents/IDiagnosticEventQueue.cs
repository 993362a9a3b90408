/*
 * A queue of diagnostic events. Producers enqueue connector status changes, charge point events
 * and EVSE events, and a consumer takes them with WaitForEvent. Cancel and Dispose end its use.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents
{
    public enum DiagnosticEventType
    {
        StatusChange,
        Event,
        /// <summary>
        /// StatusNotification has the same value as StatusChange, so the two compare equal and
        /// cannot be told apart at run time.
        /// </summary>
        StatusNotification = StatusChange
    }

    public interface IDiagnosticEventQueue : IGenericDiagnosticEventReporter, IDisposable
    {
        void Cancel();
        void EnqueueStatusChange(int connectorId, string status, string reason,
                                 long? internalChargingSessionId = null);

        /// <summary>
        /// Unlike the shorter overload, this one records both the old and new status and can carry
        /// an event type.
        /// </summary>
        void EnqueueStatusChange(int connectorId, string oldStatus, string newStatus, string reason,
                                 long? internalChargingSessionId = null,
                                 EventTypeEnum? eventTypeEnum = null);

        void EnqueueChargePointEvent(EventTypeEnum eventTypeEnum, string details, string status = null);

        /// <summary>
        /// connectorId defaults to 0 when a caller omits it.
        /// </summary>
        void EnqueueEvseEvent(EventTypeEnum eventTypeEnum, string details = "", string status = null,
                              int connectorId = 0, long? internalChargingSessionId = null);

        Option<DiagnosticEvent> WaitForEvent();
    }
}
