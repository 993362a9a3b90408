/*
 * Caches the event type list and a lookup by type in static fields shared by every instance,
 * loading both from the wrapped repository on first read under one lock. Saves and updates clear
 * the cache before writing through, so the next read reloads from the wrapped repository.
 * CachedEventTypeRepositoryProvider builds the single instance in its static constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    internal class CachedEventTypeRepository : IEventTypeRepository
    {
        private static readonly object _lockThis = new object();

        private static IList<EventType>? _eventTypes;

        private static Dictionary<EventTypeEnum, EventType>? _eventTypeMap;

        private readonly IEventTypeRepository _eventTypeRepository;

        public CachedEventTypeRepository(IEventTypeRepository eventTypeRepository)
        {
            _eventTypeRepository = eventTypeRepository;
        }

        public EventType GetEventType(EventTypeEnum eventTypeEnum)
        {
            lock (_lockThis)
            {
                EnsureInitialized();
                // A type missing from the loaded list throws KeyNotFoundException.
                return _eventTypeMap[eventTypeEnum];
            }
        }

        public IList<EventType> ListEventTypes()
        {
            lock (_lockThis)
            {
                EnsureInitialized();
                // Returns the cached list itself, which is shared with other callers.
                return _eventTypes;
            }
        }

        public bool SaveEventType(EventType eventType)
        {
            lock (_lockThis)
            {
                // Clearing first means the cache is dropped even when the write fails.
                Clear();
                return _eventTypeRepository.SaveEventType(eventType);
            }
        }

        private void EnsureInitialized()
        {
            if (_eventTypes == null)
            {
                _eventTypes = _eventTypeRepository.ListEventTypes();
                // ToDictionary throws if two loaded event types share the same Type.
                _eventTypeMap = _eventTypes.ToDictionary(e => e.Type);
            }
        }

        private void Clear()
        {
            _eventTypes = null;
            _eventTypeMap = null;
        }

        public bool UpdateEventType(EventType eventType)
        {
            lock (_lockThis)
            {
                Clear();
                return _eventTypeRepository.UpdateEventType(eventType);
            }
        }
    }

    public static class CachedEventTypeRepositoryProvider
    {
        static CachedEventTypeRepositoryProvider()
        {
            Instance = new CachedEventTypeRepository(EventTypeRepositoryFactory.Create());
        }

        public static IEventTypeRepository Instance { get; }
    }
}
