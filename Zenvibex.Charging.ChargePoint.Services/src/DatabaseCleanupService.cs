/*
 * Deletes old rows from the authorization, reservation, session, energy consumption and event
 * tables on a repeating timer. Start arms the timer from the configured cleanup interval and Stop
 * disarms it. Each tick reads the current per-table limits and runs five deletes in turn, each
 * wrapped so that one failure is logged and does not stop the rest.
 */
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;
using System;
using Zenvibex.Charging.Common.Logging;
using System.Threading;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class DatabaseCleanupService : IDatabaseCleanupService
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IChargingAuthorizationRepository _chargingAuthorizationRepository;
        private readonly IChargingReservationRepository _chargingReservationRepository;
        private readonly IChargingSessionRepository _chargingSessionRepository;
        private readonly IEnergyConsumptionRepository _energyConsumptionRepository;
        private readonly IEventRepository _eventRepository;
        /// <summary>
        /// Created in the constructor with no due time, so no tick fires until Start arms it.
        /// </summary>
        private readonly Timer _timer;

        public DatabaseCleanupService(IChargingAuthorizationRepository chargingAuthorizationRepository,
                               IChargingReservationRepository chargingReservationRepository,
                               IChargingSessionRepository chargingSessionRepository,
                               IEnergyConsumptionRepository energyConsumptionRepository,
                               IEventRepository eventRepository)
        {
            _chargingAuthorizationRepository = chargingAuthorizationRepository;
            _chargingReservationRepository = chargingReservationRepository;
            _chargingSessionRepository = chargingSessionRepository;
            _energyConsumptionRepository = energyConsumptionRepository;
            _eventRepository = eventRepository;
            _timer = new Timer(OnElapsed);
        }

        public void Start()
        {
            // The interval is read once per Start, so a changed CleanupInterval applies only after
            // Start is called again.
            TimeSpan interval = ChargePointSettingsProvider.Settings.Dal.CleanupInterval;

            // Start timer at the nearest millisecond integer of intervals
            DateTime now = DateTime.UtcNow;
            TimeSpan dueTime = now.Remaining(interval);
            // The first tick comes after dueTime and each later tick comes every interval; calling
            // Start again re-arms the same timer rather than adding a second one.
            _timer.Change(dueTime, interval);
        }

        public void Stop()
        {
            // Infinite for both due time and period disarms the timer. A callback that is already
            // running is not waited for and finishes on its own.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void OnElapsed(object? state)
        {
            // The settings are read on every tick, so changed Max limits take effect on the next
            // tick without a restart.
            DalSettings dalSettings = ChargePointSettingsProvider.Settings.Dal;
            // An exception in one delete is caught and logged, so the remaining deletes for this
            // tick still run.
            TryRun(() => _chargingAuthorizationRepository.DeleteOldAuthorizations(dalSettings.MaxChargingAuthorizations));
            TryRun(() => _chargingReservationRepository.DeleteOldReservations(dalSettings.MaxChargingReservations));
            TryRun(() => _chargingSessionRepository.DeleteOldSessions(dalSettings.MaxChargingSessions));
            TryRun(() => _energyConsumptionRepository.DeleteOldConsumptions(dalSettings.MaxEnergyConsumptions));
            TryRun(() => _eventRepository.DeleteOldEvents(dalSettings.MaxEvents));
        }

        /// <summary>
        /// Runs one delete and turns any exception into an error log entry, so the caller never
        /// sees it.
        /// </summary>
        private static void TryRun(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Database cleanup failed");
            }
        }
    }
}
