/*
 * Reads and writes eventType rows, whose eventTypeId column holds the EventTypeEnum value. Inserts
 * give the id explicitly. Insert and update each report through changes() whether a row was
 * written. ReadEventType is shared with EventRepository, which reads a joined event row with it.
 * Every database call reports its exception to the diagnostic event queue, then rethrows it.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class EventTypeRepositoryFactory
    {
        public static IEventTypeRepository Create()
        {
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new EventTypeRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }
    }

    /// <summary>
    /// The eventType table; its ids are the EventTypeEnum values.
    /// </summary>
    internal class EventTypeRepository : RepositoryBase, IEventTypeRepository
    {
        /// <summary>
        /// There is no WHERE here, so a filter appended to it must begin with " WHERE ".
        /// ReadEventType depends on this column order.
        /// </summary>
        private const string SelectColumns = @"SELECT
    eventTypeId,
    eventCategoryId,
    eventPriorityId,
    title,
    sendToBackend,
    ocppErrorCode
FROM eventType";

        public EventTypeRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Returns null when no row holds that enum value.
        /// </summary>
        public EventType GetEventType(EventTypeEnum eventTypeEnum)
        {
            try
            {
                using (var c = CreateCommand(SelectColumns + " WHERE eventTypeId = ?", eventTypeEnum))
                using (var r = c.ExecuteReader())
                    return r.Read() ? ReadEventType(r) : null;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// No ORDER BY is added, so the order is whatever SQLite returns.
        /// </summary>
        public IList<EventType> ListEventTypes()
        {
            try
            {
                using (var c = CreateCommand(SelectColumns))
                using (var r = c.ExecuteReader())
                {
                    var result = new List<EventType>();
                    while (r.Read())
                        result.Add(ReadEventType(r));
                    return result;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// The insert lists title before the category, unlike SelectColumns, so the parameters
        /// follow the insert's own column order. The result is true when changes() reports a row
        /// written.
        /// </summary>
        public bool SaveEventType(EventType eventType)
        {
            try
            {
                using (var c = CreateCommand(@"INSERT INTO eventType (
    eventTypeId,
    title,
    eventCategoryId,
    eventPriorityId,
    sendToBackend,
    ocppErrorCode)
VALUES (?, ?, ?, ?, ?, ?);
SELECT changes()", eventType.Type, eventType.Title, eventType.Category, eventType.Priority, eventType.SendToBackend, eventType.OcppErrorCode))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Every column except the id is overwritten, and the id binds last for the WHERE. The
        /// result is false when no row has that id.
        /// </summary>
        public bool UpdateEventType(EventType eventType)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE eventType SET
    title = ?,
    eventCategoryId = ?,
    eventPriorityId = ?,
    sendToBackend = ?,
    ocppErrorCode = ?
WHERE eventTypeId = ?;
SELECT changes()", eventType.Title, eventType.Category, eventType.Priority, eventType.SendToBackend, eventType.OcppErrorCode, eventType.Type))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Reads the columns of SelectColumns in order; EventRepository reads a joined row with it.
        /// </summary>
        internal static EventType ReadEventType(SqlReader reader)
        {
            // The reads go in SelectColumns order, starting at the reader's current column.
            var eventType = new EventType();
            reader.Read(out eventType.Type);
            reader.Read(out eventType.Category);
            reader.Read(out eventType.Priority);
            reader.Read(out eventType.Title);
            reader.Read(out eventType.SendToBackend);
            reader.Read(out eventType.OcppErrorCode);
            return eventType;
        }
    }
}
