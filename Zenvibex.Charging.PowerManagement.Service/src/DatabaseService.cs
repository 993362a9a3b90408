/*
 * Saves cluster data on a schedule and prunes old rows, using four timers that the constructor
 * creates idle and Start arms. Consumption and power are saved by aligned timers at constant
 * intervals, and each save writes two rows: one for the LoadGuard measurement location and one for
 * the connectors. History is saved on a plain timer, and the cleanup timer trims sessions, power
 * samples and consumptions to configured maximums. Stop disarms all four timers, and Dispose calls
 * Stop before disposing them.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;
using Zenvibex.Charging.PowerManagement.Logic;
using System;
using System.Linq;
using System.Threading;

namespace Zenvibex.Charging.PowerManagement.Service
{
    class DatabaseService : IDisposable
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly AlignedTimer _saveConsumptionTimer;
        private readonly AlignedTimer _savePowerTimer;
        private readonly Timer _cleanupTimer;
        private readonly Timer _historyTimer;

        private readonly IClusterChargingSessionRepository _clusterChargingSessionRepository;
        private readonly IClusterEnergyConsumptionRepository _clusterEnergyConsumptionRepository;
        private readonly IClusterPowerRepository _clusterPowerRepository;
        private readonly IHistoryRepository _historyRepository;

        private readonly IHistory _history;

        private readonly ClusterStatusManager _clusterStatusManager;

        public DatabaseService(IClusterChargingSessionRepository clusterChargingSessionRepository,
                               IClusterEnergyConsumptionRepository clusterEnergyConsumptionRepository,
                               IClusterPowerRepository clusterPowerRepository,
                               IHistoryRepository historyRepository,
                               IHistory history,
                               ClusterStatusManager clusterStatusManager)
        {
            _clusterChargingSessionRepository = clusterChargingSessionRepository;
            _clusterEnergyConsumptionRepository = clusterEnergyConsumptionRepository;
            _clusterPowerRepository = clusterPowerRepository;
            _historyRepository = historyRepository;

            _history = history;

            _clusterStatusManager = clusterStatusManager;

            // A System.Threading.Timer built with only a callback does not fire until Change gives
            // it a due time.
            _cleanupTimer = new Timer(OnCleanup);
            _historyTimer = new Timer(OnSaveHistory);
            _saveConsumptionTimer = new AlignedTimer(OnSaveConsumption);
            _savePowerTimer = new AlignedTimer(OnSavePower);
        }

        public void Dispose()
        {
            // Stopping first disarms every timer before any of them is disposed.
            Stop();

            _savePowerTimer.Dispose();
            _saveConsumptionTimer.Dispose();
            _historyTimer.Dispose();
            _cleanupTimer.Dispose();
        }
        
        public void Start()
        {
            var settings = PowerManagementSettingsProvider.Settings;

            var cleanupInterval = settings.Dal.CleanupInterval;
            var historyInterval = settings.Dal.HistorySaveInterval;

            var consumptionInterval = Const.ConsumptionInterval;
            var powerInterval = Const.PowerInterval;

            // The first cleanup waits the time given by UtcNow.Remaining for the interval and then
            // repeats every cleanupInterval. History has no such offset: its first save comes one
            // full interval after Start.
            _cleanupTimer.Change(DateTime.UtcNow.Remaining(cleanupInterval), cleanupInterval);
            _historyTimer.Change(historyInterval, historyInterval);

            // Both aligned timers pass the tick time to their callbacks, and that time becomes the
            // Timestamp of each saved row.
            _saveConsumptionTimer.Start(consumptionInterval);
            _savePowerTimer.Start(powerInterval);
        }

        public void Stop()
        {
            _savePowerTimer.Stop();
            _saveConsumptionTimer.Stop();
            // A due time and period of -1 (Timeout.Infinite) disarm the timer without disposing
            // it, so Start can arm it again.
            _historyTimer.Change(-1, -1);
            _cleanupTimer.Change(-1, -1);
        }

        private void OnCleanup(object state)
        {
            var settings = PowerManagementSettingsProvider.Settings;
            var dal = settings.Dal;

            // Limits and settings are read on every run, so configuration changes take effect at
            // the next cleanup. An exception in one delete is caught and logged, so the remaining
            // deletes still run.
            TryRun(() => _clusterChargingSessionRepository.DeleteOldSessions(dal.MaxClusterChargingSessions));
            TryRun(() => _clusterPowerRepository.DeleteOldSamples(dal.MaxClusterPowerSamples));
            TryRun(() => _clusterEnergyConsumptionRepository.DeleteOldConsumptions(dal.MaxClusterEnergyConsumptions));
        }

        /// <summary>
        /// Only the cleanup uses this wrapper. Any exception is logged with the same message,
        /// whichever repository threw it.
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

        private void OnSaveHistory(object state)
        {
            // The history object writes itself through the repository; this callback has no catch
            // of its own.
            _history.Save(_historyRepository);
        }

        private void OnSaveConsumption(DateTime time)
        {
            // The manager's counters are read and reset in one call. The LoadGuard part and the
            // connector part are then saved as two rows with the same timestamp.
            var consumption = _clusterStatusManager.GetAndResetConsumption();

            var loadguard = new ClusterEnergyConsumption
            {
                Timestamp = time,
                MeasurementLocation = MeasurementLocationType.LoadGuard,
                Value = consumption.LoadGuard
            };
            _clusterEnergyConsumptionRepository.Save(loadguard);

            var stations = new ClusterEnergyConsumption
            {
                Timestamp = time,
                MeasurementLocation = MeasurementLocationType.Connectors,
                Value = consumption.Connectors
            };
            _clusterEnergyConsumptionRepository.Save(stations);
        }

        private void OnSavePower(DateTime time)
        {
            var snapshot = _clusterStatusManager.GetSnapshot();

            // Sums each connector's three-phase power, starting from a default Phase3Total; with
            // no connectors the connector row holds that default value.
            var connectorsPower = snapshot.Connectors.Aggregate(new Phase3Total(), (a, c) => a + c.Power);

            var loadguard = new ClusterPower 
            { 
                Timestamp = time,
                MeasurementLocation = MeasurementLocationType.LoadGuard, 
                Value = snapshot.LoadGuard.ActivePower 
            };
            _clusterPowerRepository.Save(loadguard);

            var stations = new ClusterPower
            {
                Timestamp = time,
                MeasurementLocation = MeasurementLocationType.Connectors,
                Value = connectorsPower
            };
            _clusterPowerRepository.Save(stations);
        }
    }
}
