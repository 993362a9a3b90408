/*
 * Hands out one shared diagnostic event service, built on first request from the cached event type
 * repository, a new event repository, the shared comm handler, the thread creator and the shared
 * diagnostic event queue. Building uses double-checked locking, so later calls skip the lock.
 * SetForTest swaps in a replacement and Reset clears it, so the next GetService builds anew.
 */
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common;
using static Zenvibex.Charging.ChargePoint.DAL.Repositories.CachedEventTypeRepositoryProvider;
using static Zenvibex.Charging.ChargePoint.DAL.Repositories.EventRepositoryFactory;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// This class is used to get the service to process diagnostic events and report them.
    /// </summary>
    public static class DiagnosticEventServiceProvider
    {
        private static readonly object _lockThis = new();
        private static IDiagnosticEventService? _instance;

        /// <summary>
        /// Returns the DiagnosticEventService instance
        /// </summary>
        public static IDiagnosticEventService GetService()
        {
            if (_instance is null)
            {
                lock (_lockThis)
                {
                    // The second check stops a thread that waited on the lock from building a
                    // second service.
                    if (_instance is null)
                    {
                        // Instance comes from CachedEventTypeRepositoryProvider and Create from
                        // EventRepositoryFactory through the static imports above.
                        IEventTypeRepository eventTypeRepository = Instance;
                        IEventRepository eventRepository = Create();
                        // The service is returned unstarted; its queue thread runs only after a
                        // caller calls Start.
                        _instance = new DiagnosticEventService(eventTypeRepository,
                                                                eventRepository,
                                                                CommHandlerProvider.Instance,
                                                                ThreadCreatorProvider.GetThreadCreator(),
                                                                Common.DiagnosticEvents.DiagnosticEventQueueProvider.GetQueue());
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// Replaces the shared instance under the lock until Reset is called.
        /// </summary>
        public static void SetForTest(IDiagnosticEventService instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
