/*
 * Shared contract: each ProcessEvents call receives one batch of internal events along with an
 * array of connector states.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal interface IInternalEventSubscriber
    {
        void ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses);
    }
}
