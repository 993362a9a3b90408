using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Repository for persistent storage of <see cref="EventType"/> objects.
    /// </summary>
    public interface IEventTypeRepository
    {
        /// <summary>
        /// Retrieve a specified event type from the DB.
        /// </summary>
        /// <param name="eventTypeEnum">The event type ID.</param>
        /// <returns>The specified event type; <see langword="null"/> if not found.</returns>
        EventType GetEventType(EventTypeEnum eventTypeEnum);

        /// <summary>
        /// Retrieve all the defined event types.
        /// </summary>
        /// <returns>A list of all event type definitions.</returns>
        IList<EventType> ListEventTypes();

        /// <summary>
        /// Save a new event type definitions to the DB.
        /// </summary>
        /// <param name="eventType">The new event type to be saved.</param>
        /// <returns>True on success; false otherwise.</returns>
        public bool SaveEventType(EventType eventType);

        /// <summary>
        /// Update an existing event type to the DB.
        /// </summary>
        /// <param name="eventType">The new event type to be saved.</param>
        /// <returns>True if update was successful; false otherwise.</returns>
        bool UpdateEventType(EventType eventType);
    }
}
