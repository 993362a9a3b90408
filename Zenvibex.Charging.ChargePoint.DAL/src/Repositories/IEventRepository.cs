using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Repository for persistent storage of <see cref="Event"/>.
    /// </summary>
    public interface IEventRepository
    {
        /// <summary>
        /// Remove the oldest events so the remaining amount is <paramref name="numberLeft"/> (at most).
        /// </summary>
        /// <param name="numberLeft">The number of entries to be left in the DB.</param>
        void DeleteOldEvents(int numberLeft);

        /// <summary>
        /// Retrieve the number of events that match the specifed filtering criteria.
        /// </summary>
        /// <param name="timestampFrom">If set only return entries where the timestamp is later or the same as the specified value.</param>
        /// <param name="timestampTo">If set only return entries where the timestamp is earlier or the same as the specified value.</param>
        /// <param name="connectorId">If set only return entries that are associated with the specifed connector.</param>
        /// <param name="chargingSessionId">If set only return entries that are associated with the specifed charging session.</param>
        /// <param name="eventType">If set only return entries that are of the specified type.</param>
        /// <param name="eventCategory">If set only return entries that are of the specified category.</param>
        /// <param name="eventPriority">If set only return entries that are of the specified priority.</param>
        /// <returns>The number of events that match the given criteria.</returns>
        int CountEvents(Option<DateTime> timestampFrom = default(Option<DateTime>),
            Option<DateTime> timestampTo = default(Option<DateTime>), Option<int?> connectorId = default(Option<int?>),
            Option<long?> chargingSessionId = default(Option<long?>), Option<EventTypeEnum> eventType = new Option<EventTypeEnum>(),
            Option<EventCategory> eventCategory = new Option<EventCategory>(), Option<EventPriority> eventPriority = new Option<EventPriority>());

        /// <summary>
        /// Retrieve a list of events that match the specifed filtering criteria.
        /// </summary>
        /// <param name="timestampFrom">If set only return entries where the timestamp is later or the same as the specified value.</param>
        /// <param name="timestampTo">If set only return entries where the timestamp is earlier or the same as the specified value.</param>
        /// <param name="connectorId">If set only return entries that are associated with the specifed connector.</param>
        /// <param name="chargingSessionId">If set only return entries that are associated with the specifed charging session.</param>
        /// <param name="eventType">If set only return entries that are of the specified type.</param>
        /// <param name="eventCategory">If set only return entries that are of the specified category.</param>
        /// <param name="eventPriority">If set only return entries that are of the specified priority.</param>
        /// <param name="orderByColumn">The database column to order the returned entries by; see also <paramref name="orderDirection"/>.</param>
        /// <param name="orderDirection">The direction of ordering; see also <paramref name="orderByColumn"/>.</param>
        /// <param name="pageNumber">The page number to retrieve; see also <paramref name="pageSize"/>.</param>
        /// <param name="pageSize">The size of a page of results; enables paging; see also <paramref name="pageNumber"/>.</param>
        /// <returns>A list of events matching the given criteria.</returns>
        IList<Event> ListEvents(Option<DateTime> timestampFrom = default(Option<DateTime>),
            Option<DateTime> timestampTo = default(Option<DateTime>), Option<int?> connectorId = default(Option<int?>),
            Option<long?> chargingSessionId = default(Option<long?>), Option<EventTypeEnum> eventType = new Option<EventTypeEnum>(),
            Option<EventCategory> eventCategory = new Option<EventCategory>(), Option<EventPriority> eventPriority = new Option<EventPriority>(),
            Option<string> orderByColumn = default(Option<string>), Option<OrderDirection> orderDirection = default(Option<OrderDirection>),
            Option<int> pageNumber = default(Option<int>), Option<int> pageSize = default(Option<int>));

        /// <summary>
        /// Save a new event to the DB.
        /// </summary>
        /// <param name="event">The new event to be saved.</param>
        /// <returns>The ID of the event.</returns>
        long SaveEvent(Event @event);
    }
}
