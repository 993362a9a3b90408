/*
 * Logs one timestamped event of a given type, optionally tied to a connector or a session.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    public class Event
    {
        public long EventId;
        public DateTime Timestamp;
        public int? ConnectorId;
        public long? ChargingSessionId;
        public EventType EventType;
        public string Description;
    }
}
