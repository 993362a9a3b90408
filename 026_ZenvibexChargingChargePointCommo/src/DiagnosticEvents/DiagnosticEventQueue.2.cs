using System;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Configuration;

namespace Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents
{
    public enum DiagnosticEventType
    {
        StatusChange,
        Event
    }

    /// <summary>
    /// Combines queueing with the generic reporter and owns resources, so holders must Dispose it.
    /// </summary>
    public interface IDiagnosticEventQueue : IGenericDiagnosticEventReporter, IDisposable
    {
        void Cancel();
        void EnqueueStatusChange(int connectorId, string status, string reason,
                                 long? internalChargingSessionId = null);

        /// <summary>
        /// This overload records both the old and new status; the other only the resulting status.
        /// </summary>
        void EnqueueStatusChange(int connectorId, string oldStatus, string newStatus, string reason,
                                 long? internalChargingSessionId = null,
                                 EventTypeEnum? eventTypeEnum = null);

        void EnqueueChargePointEvent(EventTypeEnum eventTypeEnum, string details, string status);

        void EnqueueEvseEvent(EventTypeEnum eventTypeEnum, string details, string status,
                              int connectorId, long? internalChargingSessionId = null);

        /// <summary>
        /// Returns an Option so a wait that yields nothing, such as after Cancel, is represented
        /// without null.
        /// </summary>
        Option<DiagnosticEvent> WaitForEvent();
    }
}
