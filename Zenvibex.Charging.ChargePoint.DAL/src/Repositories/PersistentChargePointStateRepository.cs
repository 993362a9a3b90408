/*
 * Loads and saves the charge point's persistent state as a JSON file and reconciles it with the
 * configured EVSEs. The factory builds the repository with the diagnostic event queue as its error
 * reporter. Get falls back to an empty state if the file cannot be read. It then adds an entry for
 * each configured EVSE that has none, drops entries for EVSEs no longer configured, and marks
 * departure times as UTC. Save stamps the state with the current UTC time before writing it to the
 * same path.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class PersistentChargePointStateRepositoryFactory
    {
        public static IPersistentChargePointStateRepository Create()
        {
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new PersistentChargePointStateRepository(errorReporter);
        }
    }

    internal class PersistentChargePointStateRepository : RepositoryBase, IPersistentChargePointStateRepository
    {
        private const string StateFilename = "state/zenvibex/PersistentState.json";

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Database settings are left at their default; the methods here read and write only the
        /// JSON file.
        /// </summary>
        public PersistentChargePointStateRepository(IGenericDiagnosticEventReporter dbErrorReporter) :
            base(default(DatabaseSettings), dbErrorReporter)
        {
        }

        public PersistentChargePointState Get()
        {
            var evsesSettings = ChargePointSettingsProvider.Settings.Evses;

            PersistentChargePointState state;
            try
            {
                state = JsonHelper.ReadFromFile<PersistentChargePointState>(StateFilename);
            }
            catch (Exception ex)
            {
                _log.Warn("Cannot load persistent state: {0}", ex.Message);
                // Any exception while reading yields an empty state. The reconciliation below then
                // gives it one fresh entry per configured EVSE.
                state = new PersistentChargePointState();
            }

            // create missing state info based on the given settings
            foreach (var evseSettings in evsesSettings)
            {
                if (!state.Evses.Any(e => e.EvseId == evseSettings.EvseId))
                {
                    state.Evses.Add(new PersistentEvseState { EvseId = evseSettings.EvseId });
                }
            }

            // remove state for settings data not defined anymore
            state.Evses.RemoveAll(e => evsesSettings.All(es => es.EvseId != e.EvseId));

            foreach (var evseState in state.Evses)
            {
                // convert the times from the JSON simple format to UTC (backwards compatibility)
                var charging = evseState.CurrentCharging;
                if (charging != null)
                {
                    var proposedDepartureTime = charging.ProposedDepartureTime;
                    var selectedDepartureTime = charging.SelectedDepartureTime;
                    // Keeps the tick count and only relabels the kind as UTC, so the stored clock
                    // value is taken as already UTC rather than converted. A null selected time
                    // stays null.
                    charging.ProposedDepartureTime = new DateTime(proposedDepartureTime.Ticks, DateTimeKind.Utc);
                    charging.SelectedDepartureTime = selectedDepartureTime == null ? null : (DateTime?)new DateTime(selectedDepartureTime.Value.Ticks, DateTimeKind.Utc);
                }
            }

            return state;
        }

        public void Save(PersistentChargePointState state)
        {
            state.Timestamp = DateTime.UtcNow;
            JsonHelper.WriteToFile(StateFilename, state);
        }
    }
}
