/*
 * Stores events and counts or lists them joined with their eventType row, so that filters on
 * category and priority, which exist only in eventType, can apply. The join is inner, so an event
 * whose eventTypeId has no eventType row is neither counted nor listed. CountEvents and ListEvents
 * build their conditions with the same AppendFilters, so a count matches the rows reached by
 * paging through the list. Each filter is an Option, and an unset one adds nothing. Every database
 * call reports its exception to the diagnostic event queue, then rethrows it.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class EventRepositoryFactory
    {
        public static IEventRepository Create()
        {
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new EventRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }
    }

    /// <summary>
    /// The event table, listed joined with its eventType row.
    /// </summary>
    internal class EventRepository : RepositoryBase, IEventRepository
    {
        public EventRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Keeps the numberLeft rows with the highest ROWID, as the other DeleteOld methods do.
        /// </summary>
        public void DeleteOldEvents(int numberLeft)
        {
            try
            {
                // Skips the numberLeft newest ROWIDs and deletes everything after them, since
                // LIMIT -1 means no limit in SQLite. For example, with 500 events and numberLeft
                // 300, the 200 oldest go.
                using (var c = CreateCommand(@"DELETE FROM event
WHERE ROWID IN (SELECT ROWID FROM event ORDER BY ROWID DESC LIMIT -1 OFFSET ?)", numberLeft))
                {
                    c.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public int CountEvents(Option<DateTime> timestampFrom = default, Option<DateTime> timestampTo = default, Option<int?> connectorId = default,
            Option<long?> chargingSessionId = default, Option<EventTypeEnum> eventType = default,
            Option<EventCategory> eventCategory = default, Option<EventPriority> eventPriority = default)
        {
            try
            {
                using (var c = CreateCommand(@"SELECT
    COUNT(*)
FROM event
JOIN eventType ON event.eventTypeId = eventType.eventTypeId"))
                {
                    AppendFilters(c, timestampFrom, timestampTo, connectorId, chargingSessionId, eventType, eventCategory, eventPriority);
                    // SQLite returns COUNT as a boxed long, and unboxing it straight to int would
                    // throw, so it is unboxed to long first and then narrowed.
                    return (int)(long)c.ExecuteScalar();
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Returns one page of events, each with its EventType filled in from the joined row.
        /// </summary>
        public IList<Event> ListEvents(Option<DateTime> timestampFrom = default, Option<DateTime> timestampTo = default, Option<int?> connectorId = default,
            Option<long?> chargingSessionId = default, Option<EventTypeEnum> eventType = default,
            Option<EventCategory> eventCategory = default, Option<EventPriority> eventPriority = default,
            Option<string> orderByColumn = default, Option<OrderDirection> orderDirection = default,
            Option<int> pageNumber = default, Option<int> pageSize = default)
        {
            try
            {
                using (var c = CreateCommand(@"SELECT
    event.eventId,
    event.timestamp,
    event.connectorId,
    event.chargingSessionId,
    event.description,
    eventType.eventTypeId,
    eventType.eventCategoryId,
    eventType.eventPriorityId,
    eventType.title,
    eventType.sendToBackend,
    eventType.ocppErrorCode
FROM event
JOIN eventType ON event.eventTypeId = eventType.eventTypeId"))
                {
                    AppendFilters(c, timestampFrom, timestampTo, connectorId, chargingSessionId, eventType, eventCategory, eventPriority);
                    // Ordering and paging come after every filter, as their parameters bind last.
                    c.AppendOrdering(orderDirection, orderByColumn, "event", Columns);
                    c.AppendPaging(pageSize, pageNumber);
                    using (var r = c.ExecuteReader())
                    {
                        var result = new List<Event>();
                        while (r.Read())
                        {
                            // The five event columns are read first. The reader then stands at
                            // eventTypeId, where ReadEventType expects to start.
                            var e = new Event();
                            r.Read(out e.EventId);
                            r.Read(out e.Timestamp);
                            r.Read(out e.ConnectorId);
                            r.Read(out e.ChargingSessionId);
                            r.Read(out e.Description);
                            // Reads the six eventType columns, which this SELECT lists in the same
                            // order as SelectColumns in EventTypeRepository.
                            e.EventType = EventTypeRepository.ReadEventType(r);
                            result.Add(e);
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Only the id of the event's type is stored, so EventType must be set. The new id from
        /// last_insert_rowid() is written back into the event as well as returned.
        /// </summary>
        public long SaveEvent(Event @event)
        {
            try
            {
                using (var c = CreateCommand(@"INSERT INTO event (
    timestamp,
    connectorId,
    chargingSessionId,
    eventTypeId,
    description)
VALUES (?, ?, ?, ?, ?);
SELECT last_insert_rowid()", @event.Timestamp, @event.ConnectorId, @event.ChargingSessionId, @event.EventType.Type, @event.Description))
                    return @event.EventId = (long)c.ExecuteScalar();
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// The same filters for the count and the list, so a count matches the rows paged through.
        /// Both time bounds are inclusive.
        /// </summary>
        private static void AppendFilters(SqlCommand c, Option<DateTime> timestampFrom, Option<DateTime> timestampTo, Option<int?> connectorId,
            Option<long?> chargingSessionId, Option<EventTypeEnum> eventType, Option<EventCategory> eventCategory, Option<EventPriority> eventPriority)
        {
            // The first filter given opens with WHERE and later ones join with AND. For example,
            // timestampFrom with eventPriority gives " WHERE event.timestamp >= ? AND
            // eventType.eventPriorityId = ?", with the two values bound in that order.
            var delim = " WHERE ";
            if (timestampFrom.HasValue) { c.Text += delim + "event.timestamp >= ?"; c.AddParameter(timestampFrom.Value); delim = " AND "; }
            if (timestampTo.HasValue) { c.Text += delim + "event.timestamp <= ?"; c.AddParameter(timestampTo.Value); delim = " AND "; }
            if (connectorId.HasValue) { c.Text += delim + "event.connectorId = ?"; c.AddParameter(connectorId.Value); delim = " AND "; }
            if (chargingSessionId.HasValue) { c.Text += delim + "event.chargingSessionId = ?"; c.AddParameter(chargingSessionId.Value); delim = " AND "; }
            if (eventType.HasValue) { c.Text += delim + "event.eventTypeId = ?"; c.AddParameter(eventType.Value); delim = " AND "; }
            if (eventCategory.HasValue) { c.Text += delim + "eventType.eventCategoryId = ?"; c.AddParameter(eventCategory.Value); delim = " AND "; }
            // The last possible filter, so the delimiter needs no update after it.
            if (eventPriority.HasValue) { c.Text += delim + "eventType.eventPriorityId = ?"; c.AddParameter(eventPriority.Value); }
        }

        /// <summary>
        /// The event columns that AppendOrdering accepts for orderByColumn.
        /// </summary>
        private static readonly Dictionary<string, object> Columns = new Dictionary<string, object>
        {
            ["eventId"] = null,
            ["timestamp"] = null,
            ["connectorId"] = null,
            ["chargingSessionId"] = null,
            ["eventTypeId"] = null,
            ["description"] = null
        };
    }
}
