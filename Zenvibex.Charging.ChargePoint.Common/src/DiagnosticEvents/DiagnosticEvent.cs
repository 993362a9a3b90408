/*
 * One diagnostic record placed on the diagnostic event queue: connector, status, details, an
 * optional charging session id, an event type and whether it is a status change or an event. The
 * constructor sets EventId to -1, and ToString serializes the whole object to JSON through
 * JsonHelper.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents
{
    public class DiagnosticEvent : IEvent
    {
        public EventTypeEnum? Type;
        public String Details;

        public String Status;
        public int ConnectorId;
        public long? InternalChargingSessionId;
        public DiagnosticEventType DiagnosticEventType;

        public DiagnosticEvent()
        {
            EventId = -1;
        }

        public int EventId { get; set; }

        public override string ToString()
        {
            return JsonHelper.Serialize(this);
        }
    }
}
