/*
 * Connects a charge point with its power-management cluster masters. Requests from a master
 * (output limits, a max-current measurement, a departure time) become internal events on the
 * shared queue. Two timers push data the other way. A one-shot status timer gathers connector
 * status through a queued task, permutes its phase values per each EVSE's grid connection, sends
 * it, and re-arms after each attempt; a failed attempt queues the configured fallback limit for
 * every EVSE. A periodic timer sends ended charging sessions to whichever masters are connected
 * and records which sends succeeded.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal class PowerManagementServiceLogic : IPowerManagementServiceLogic
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Upper bound on waiting for the event thread to finish the connector status task, so a
        /// busy queue delays status gathering by at most 10 s.
        /// </summary>
        private const int WaitForEventThreadMs = 10000; // max 10 seconds

        private readonly IChargingAuthorizationRepository _chargingAuthorizationRepository;
        private readonly IChargingSessionRepository _chargingSessionRepository;
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly System.Threading.Timer _statusReportTimer;
        private readonly System.Threading.Timer _sessionSyncTimer;
        /// <summary>
        /// Guards _isRunning together with every change to the status timer, so a report finishing
        /// concurrently cannot re-arm the timer after Stop has disarmed it.
        /// </summary>
        private readonly object _timerLock = new object();
        private bool _isRunning;
        private const int SessionSyncIntervalMs = 30000;
        /// <summary>
        /// Board model name, read once at construction and sent with every status report.
        /// </summary>
        private readonly string _model;
        /// <summary>
        /// Null until Start; readers copy it to a local before the null check.
        /// </summary>
        private IPMCommunicator _pmCommunicator;

        /// <summary>
        /// The single-callback Timer constructor leaves both timers unarmed, so nothing runs until
        /// Start.
        /// </summary>
        public PowerManagementServiceLogic(IChargingAuthorizationRepository chargingAuthorizationRepository, IChargingSessionRepository chargingSessionRepository, IInternalEventQueueAccess internalEventQueue)
        {
            _chargingAuthorizationRepository = chargingAuthorizationRepository;
            _chargingSessionRepository = chargingSessionRepository;
            _internalEventQueue = internalEventQueue;
            _statusReportTimer = new System.Threading.Timer(OnStatusSendElapsed);
            _sessionSyncTimer = new System.Threading.Timer(OnSessionSyncElapsed);
            _model = DriverProvider.Instance.BoardInfo.GetModelName();
        }

        public void OnMasterSwitched(object sender, EventArgs args)
        {
            // Sends a status report immediately. As with a timed report, its finally block re-arms
            // the status timer while the service runs.
            ReportStatusToMaster();
        }

        public void OnSetChargeCurrentOutput(object sender, SetConnectorMaxOutputEventArgs args)
        {
            // Queues one limit event per connector entry in the request; an empty list queues
            // nothing.
            foreach (var connectorMaxOutput in args.Request.ConnectorMaxOutput)
            {
                _internalEventQueue.Enqueue(new ConnectorMaxOutputInternalEvent(connectorMaxOutput.ConnectorId, connectorMaxOutput.MaxOutput));
            }
        }

        public void OnMeasureMaxCurrent(object sender, MeasureMaxCurrentEventArgs args)
        {
            // The requested maximum current is narrowed to float for the internal event.
            _internalEventQueue.Enqueue(new MeasureMaxCurrentInternalEvent(args.Request.ConnectorId, (float)args.Request.MaxCurrent));
        }

        public void OnGetDepartureTimePrediction(GetChargingUserDepartureTimeResponse response)
        {
            DateTime departureTime = response.DepartureTime;
            // Only the departure time comes from the response. Connector 0, the default session id
            // and calledByMaster true are fixed values.
            _internalEventQueue.Enqueue(new DepartureTimeChangedInternalEvent(connectorId: 0, chargingSessionId: default, departureTime: departureTime, calledByMaster: true));
        }

        public void OnDisconnect(object sender, EventArgs args)
        {
            // Applies the configured fallback output to every EVSE listed in settings, using each
            // EvseId as the connector id of the event.
            ChargePointSettings settings = ChargePointSettingsProvider.Settings;
            int maxOutput = settings.PowerManagement.MaxOutputCurrentWhenClusterCommFails;
            _log.Info("SmartCluster communication failed. Max output: {0}", maxOutput);
            foreach (EvseSettings evseSettings in settings.Evses)
            {
                _internalEventQueue.Enqueue(new ConnectorMaxOutputInternalEvent(evseSettings.EvseId, maxOutput));
            }
        }

        /// <summary>
        /// Stores the communicator before arming the timers so their callbacks find it. The status
        /// timer fires once after StatusSendInterval and each report re-arms it; the sync timer
        /// first fires after 30 s and then repeats every 30 s.
        /// </summary>
        public void Start(IPMCommunicator pmCommunicator)
        {
            ChargePointSettings settings = ChargePointSettingsProvider.Settings;
            _pmCommunicator = pmCommunicator;
            lock (_timerLock)
            {
                _isRunning = true;
                _statusReportTimer.Change(settings.PowerManagement.StatusSendInterval, TimeSpan.Zero);
            }
            _sessionSyncTimer.Change(SessionSyncIntervalMs, SessionSyncIntervalMs);
        }

        public void Stop()
        {
            // -1 is Timeout.Infinite and disables both timers. A report already running sees the
            // cleared flag and does not re-arm the status timer in its finally block.
            _sessionSyncTimer.Change(-1, -1);
            lock (_timerLock)
            {
                _isRunning = false;
                _statusReportTimer.Change(-1, -1);
            }
        }

        private void OnStatusSendElapsed(object state)
        {
            ReportStatusToMaster();
        }

        private void ReportStatusToMaster()
        {
            ChargePointSettings settings = ChargePointSettingsProvider.Settings;
            UpdateSlaveStatusResponse response = null;
            try
            {
                // A local copy keeps the null check and the call on the same reference even if the
                // field is reassigned meanwhile.
                IPMCommunicator pmCommunicator = _pmCommunicator;
                if (pmCommunicator == null)
                {
                    // Returning here still runs the finally block. With no response, the fallback
                    // limits are queued and the timer is re-armed, so a missing communicator
                    // counts as a failed report.
                    return;
                }

                // Permute changes the array in place before it is sent. An empty array from failed
                // gathering is still sent as a report with no connectors.
                ConnectorStatusData[] data = GetConnectorStatusData();
                Permute(data, settings.Evses);
                // Both flags are true here. SyncSessions passes true, false for the primary master
                // and false, true for the secondary. A thrown exception is swallowed by the empty
                // catch and leaves response null.
                response = pmCommunicator.CallSync<UpdateSlaveStatusResponse>(new UpdateSlaveStatusRequest()
                {
                    Connectors = data,
                    Model = _model,
                }, true, true);
            }
            catch
            {
            }
            finally
            {
                // Null means no answer: no communicator, or an exception was thrown. UpdateFailed
                // means the master answered but rejected the update. Both cases queue the same
                // fallback limit for every configured EVSE and differ only in the log text.
                if (response == null || response.UpdateFailed)
                {
                    int maxOutput = settings.PowerManagement.MaxOutputCurrentWhenClusterCommFails;
                    _log.Info(response == null ? "SmartCluster communication failed. Max output: {0}" : "SmartCluster update failed. Node not in cluster. Max output: {0}", maxOutput);
                    foreach (EvseSettings evseSettings in settings.Evses)
                    {
                        _internalEventQueue.Enqueue(new ConnectorMaxOutputInternalEvent(evseSettings.EvseId, maxOutput));
                    }
                }

                // While the service runs, re-arms the next single report only after this one
                // finished, so the interval counts from the end of the last report.
                lock (_timerLock)
                {
                    if (_isRunning)
                    {
                        _statusReportTimer.Change(settings.PowerManagement.StatusSendInterval, TimeSpan.Zero);
                    }
                }
            }
        }

        /// <summary>
        /// Reads connector status through the event queue. It queues a task event, blocks up to
        /// WaitForEventThreadMs for the event thread to finish it, and returns its result as an
        /// array. Every other outcome, including a thrown exception, is logged and yields an empty
        /// array, so callers never receive null.
        /// </summary>
        private ConnectorStatusData[] GetConnectorStatusData()
        {
            if (_internalEventQueue == null)
            {
                return Array.Empty<ConnectorStatusData>();
            }

            // The using block disposes the task event on every return path.
            using (ConnectorStatusForPowerMgmtTask internalEvent = new ConnectorStatusForPowerMgmtTask())
            {
                try
                {
                    _internalEventQueue.Enqueue(internalEvent);

                    internalEvent.WaitForTaskToComplete(WaitForEventThreadMs);
                    switch (internalEvent.Status)
                    {
                        case TaskInternalEventStatus.Finished:
                            if (internalEvent.Result == null)
                            {
                                _log.Error("ReportStatusToMaster failed: Result was null");
                            }
                            else
                            {
                                return internalEvent.Result.ToArray();
                            }

                            break;
                        // Still Running after the wait means the 10 s timeout expired before the
                        // task completed.
                        case TaskInternalEventStatus.Running:
                            _log.Error("ReportStatusToMaster failed: ConnectorStatusForPowerMgmtTask is still running (timeout {0} ms)", WaitForEventThreadMs);
                            break;
                        case TaskInternalEventStatus.Failed:
                            _log.Error(internalEvent.Exception, "ReportStatusToMaster failed due to exception");
                            break;
                        case TaskInternalEventStatus.Aborted:
                            _log.Error("ReportStatusToMaster failed: ConnectorStatusForPowerMgmtTask was aborted (timeout {0} ms)", WaitForEventThreadMs);
                            break;
                        default:
                            _log.Error("ReportStatusToMaster failed. Unsupported TaskInternalEventStatus: {0}", internalEvent.Status);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    _log.Error(exception, "ReportStatusToMaster failed during ConnectorStatusForPowerMgmtTask");
                }

                return Array.Empty<ConnectorStatusData>();
            }
        }

        /// <summary>
        /// For each connector that has EVSE settings, reorders its current, power and consumption
        /// by the indices of the grid phases wired to the EVSE's L1, L2 and L3, and maps the
        /// vehicle's phase the same way. Connectors without settings stay unchanged. The items are
        /// changed in place.
        /// </summary>
        private static void Permute(System.Collections.Generic.IEnumerable<ConnectorStatusData> data, EvsesSettings evsesSettings)
        {
            foreach (ConnectorStatusData datum in data)
            {
                EvseSettings evseSettings = evsesSettings.GetEvseByConnectorId(datum.ConnectorId);
                if (evseSettings != default)
                {
                    GridConnectionSettings gridConnection = evseSettings.GridConnection;
                    datum.Current = datum.Current.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(), gridConnection.EvseL2ConnectedToPhase.Index(), gridConnection.EvseL3ConnectedToPhase.Index());
                    datum.Power = datum.Power.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(), gridConnection.EvseL2ConnectedToPhase.Index(), gridConnection.EvseL3ConnectedToPhase.Index());
                    datum.Consumption = datum.Consumption.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(), gridConnection.EvseL2ConnectedToPhase.Index(), gridConnection.EvseL3ConnectedToPhase.Index());
                    if (datum.CurrentSession != default)
                    {
                        // Example: if EvseL2ConnectedToPhase converts to PhaseUsed.L3, a vehicle
                        // charging on EVSE L2 is reported as using L3. Any value other than L1, L2
                        // or L3 passes through unchanged.
                        datum.CurrentSession.PhaseUsedByVehicle = datum.CurrentSession.PhaseUsedByVehicle switch
                        {
                            PhaseUsed.L1 => (PhaseUsed)gridConnection.EvseL1ConnectedToPhase,
                            PhaseUsed.L2 => (PhaseUsed)gridConnection.EvseL2ConnectedToPhase,
                            PhaseUsed.L3 => (PhaseUsed)gridConnection.EvseL3ConnectedToPhase,
                            _ => datum.CurrentSession.PhaseUsedByVehicle,
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Catches here so an exception from SyncSessions is logged instead of escaping the timer
        /// callback.
        /// </summary>
        private void OnSessionSyncElapsed(object state)
        {
            try
            {
                SyncSessions();
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Error syncing charging sessions");
            }
        }

        /// <summary>
        /// Tries each master separately, so a failure on one does not stop the attempt on the
        /// other. A master counts as succeeded when it is connected and no exception was thrown,
        /// even if there was nothing new to send it.
        /// </summary>
        private void SyncSessions()
        {
            IPMCommunicator pmCommunicator = _pmCommunicator;
            if (pmCommunicator == null)
            {
                return;
            }

            // All positional filters are default except the last two, which are Some(false).
            // Keeping only sessions with an end time makes the later ChargingEndedTime!.Value
            // reads hold.
            var sessions = _chargingSessionRepository.ListChargingSessions(
                    default, default, default, default, default, default, default, default, default, default,
                    Option.Some<bool>(false),
                    Option.Some<bool>(false))
                .Where(s => s.ChargingEndedTime.HasValue)
                .ToArray();

            bool sendingToPrimaryMasterSucceeded = false;
            try
            {
                if (pmCommunicator.IsPrimaryMasterConnected)
                {
                    ClusterChargingSession[] dataToSendToPrimaryMaster = sessions
                        .Where(s => !s.SentToPrimaryMaster)
                        .Select(s =>
                        {
                            // The IdTag comes from the session's authorization. With no
                            // authorization id or no match, the tag is null.
                            ChargingAuthorizationWithUserIdentification authorization = s.ChargingAuthorizationId == default
                                ? default
                                : _chargingAuthorizationRepository.ListChargingAuthorizations(
                                        chargingAuthorizationId: s.ChargingAuthorizationId.Value)
                                    .FirstOrDefault();
                            // Missing energy becomes 0, and the selected departure time wins over
                            // the proposed one.
                            return new ClusterChargingSession
                            {
                                IdTag = authorization?.IdentificationCode,
                                PlannedDepartureTime = s.SelectedDepartureTime ?? s.ProposedDepartureTime,
                                ConsumedEnergy = s.ActiveEnergyConsumed ?? 0,
                                EndTime = s.ChargingEndedTime!.Value,
                                StartTime = s.ChargingStartedTime,
                            };
                        })
                        .ToArray();
                    // Nothing is sent when every ended session was already sent to this master,
                    // but the success flag is still set.
                    if (dataToSendToPrimaryMaster.Length != 0)
                    {
                        pmCommunicator.CallSync<ChargingSessionListResponse>(new ChargingSessionListRequest
                        {
                            Sessions = dataToSendToPrimaryMaster,
                        }, true, false);
                    }

                    sendingToPrimaryMasterSucceeded = true;
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Error syncing charging sessions to primary master");
            }

            bool sendingToSecondaryMasterSucceeded = false;
            try
            {
                if (pmCommunicator.IsSecondaryMasterConnected)
                {
                    // Same as for the primary master, but without IdTag, so no authorization
                    // lookup happens.
                    ClusterChargingSession[] dataToSendToSecondaryMaster = sessions
                        .Where(s => !s.SentToSecondaryMaster)
                        .Select(s =>
                        {
                            return new ClusterChargingSession
                            {
                                ConsumedEnergy = s.ActiveEnergyConsumed ?? 0,
                                PlannedDepartureTime = s.SelectedDepartureTime ?? s.ProposedDepartureTime,
                                EndTime = s.ChargingEndedTime!.Value,
                                StartTime = s.ChargingStartedTime,
                            };
                        })
                        .ToArray();
                    if (dataToSendToSecondaryMaster.Length != 0)
                    {
                        pmCommunicator.CallSync<ChargingSessionListResponse>(new ChargingSessionListRequest
                        {
                            Sessions = dataToSendToSecondaryMaster,
                        }, false, true);
                    }

                    sendingToSecondaryMasterSucceeded = true;
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Error syncing charging sessions to secondary master");
            }

            // Example: the primary send succeeded and the secondary is not connected, so every
            // listed session is updated with (true, false). If neither succeeded, nothing is
            // written.
            if (sendingToPrimaryMasterSucceeded || sendingToSecondaryMasterSucceeded)
            {
                foreach (var s in sessions)
                {
                    _chargingSessionRepository.UpdateChargingSessionMasterSync(s.ChargingSessionId, sendingToPrimaryMasterSucceeded, sendingToSecondaryMasterSucceeded);
                }
            }
        }
    }
}
