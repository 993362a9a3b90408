/*
 * Declares a disposable event source. After StartListening, WaitForEvents returns lists of
 * internal events, GetEventsFromConnectorStatuses derives events from a connector-state array, and
 * Stop ends listening.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    internal interface IInternalEventChecker :IDisposable
    {
        void StartListening();
        List<InternalEvent> WaitForEvents();
        List<InternalEvent> GetEventsFromConnectorStatuses(ConnectorState[] connectorStates);
        ConnectorState[] LastConnectorStatuses { get; }
        void Stop();
        IInternalEventQueue EventQueue { get; }
    }
}
