/*
 * Connects this charge point's connectors to a power-management master reached through
 * IPMCommunicator. The master's set-max-output and measure-max-current requests are raised as this
 * class's events, and the service's own handlers turn them into internal events on the queue.
 * Outbound, a one-shot timer gathers connector status through a task on the internal event queue,
 * maps the phase data to grid phases, and sends it synchronously; failure caps every configured
 * EVSE at a fallback current. Start arms the timer and Stop disarms it, both under _timerLock.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal class ActivePowerManagementService : IPowerManagementService
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IPMCommunicator _pmCommunicator;
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly ISessionSyncService _sessionSyncService;
        private readonly IThreadCreator _threadCreator;

        /// <summary>
        /// Both connection flags are read live from the communicator on every access, so they
        /// change as masters connect or drop.
        /// </summary>
        public bool IsPrimaryMasterConnected => _pmCommunicator.IsPrimaryMasterConnected;
        public bool IsSecondaryMasterConnected => _pmCommunicator.IsSecondaryMasterConnected;

        /// <summary>
        /// Built with only a callback, so it stays idle until Start arms it; every arming uses a
        /// zero period, so it fires once and ReportStatusToMaster re-arms it.
        /// </summary>
        private readonly Timer _statusReportTimer;
        /// <summary>
        /// Guards _isRunning together with every timer Change, so Stop and a report finishing on
        /// another thread cannot interleave and leave the timer armed after Stop.
        /// </summary>
        private readonly object _timerLock = new object();
        private bool _isRunning;
        private readonly string _model;
        /// <summary>
        /// Upper bound, in milliseconds, that a report blocks waiting for the connector status task
        /// before it gives up.
        /// </summary>
        private const int WaitForEventThreadMs = 10000;

        public event EventHandler<SetConnectorMaxOutputEventArgs> SetConnectorMaxOutput;
        public event EventHandler<MeasureMaxCurrentEventArgs> MeasureMaxCurrent;

        public ActivePowerManagementService(
            IPMCommunicator pmCommunicator,
            IInternalEventQueueAccess internalEventQueue,
            ISessionSyncService sessionSyncService,
            IThreadCreator threadCreator)
        {
            _pmCommunicator = pmCommunicator;
            // The response is an empty object built after the event returns, whatever subscribers
            // did; a subscriber's exception leaves the lambda before any response is built.
            _pmCommunicator.Register<SetConnectorMaxOutputRequest, SetConnectorMaxOutputResponse>(request =>
            {
                SetConnectorMaxOutput?.Invoke(this, new SetConnectorMaxOutputEventArgs { Request = request });
                return new SetConnectorMaxOutputResponse();
            });
            _pmCommunicator.Register<MeasureMaxCurrentRequest, MeasureMaxCurrentResponse>(request =>
            {
                MeasureMaxCurrent?.Invoke(this, new MeasureMaxCurrentEventArgs { Request = request });
                return new MeasureMaxCurrentResponse();
            });

            // Subscribed inside the constructor, so these queueing handlers run before any
            // subscriber added later.
            SetConnectorMaxOutput += OnSetChargeCurrentOutput;
            MeasureMaxCurrent += OnMeasureMaxCurrent;

            _internalEventQueue = internalEventQueue;
            _sessionSyncService = sessionSyncService;
            _threadCreator = threadCreator;

            _statusReportTimer = new Timer(OnStatusSendElapsed);
            // Read once and sent with every timed full status report; the async report methods do
            // not set it.
            _model = DriverProvider.Instance.BoardInfo.GetModelName();
        }

        public void Start()
        {
            try
            {
                var settings = ChargePointSettingsProvider.Settings;

                // The communicator is started before the switch handlers are attached, so a switch
                // raised during startup triggers no report.
                _pmCommunicator.Start();
                _pmCommunicator.SwitchedToPrimaryMaster += OnMasterSwitched;
                _pmCommunicator.SwitchedToSecondaryMaster += OnMasterSwitched;
                lock (_timerLock)
                {
                    _isRunning = true;
                    // The first timed report comes one StatusSendInterval after Start; the zero
                    // period makes it a single shot.
                    _statusReportTimer.Change(settings.PowerManagement.StatusSendInterval, TimeSpan.Zero);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                // Runs even when the steps above threw, so session sync starts whether or not
                // reporting was set up.
                _sessionSyncService.Start();
            }
        }

        public void Stop(bool shutdownMaster = true)
        {
            try
            {
                if (shutdownMaster)
                {
                    var request = new MasterShuttingDownRequest();
                    // Sent without waiting for an answer; a failure is only logged, so the rest of
                    // Stop still runs.
                    _pmCommunicator.CallLocalAsync(request);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to notify local master about shutdown");
            }

            try
            {
                // -1 is Timeout.Infinite, which disarms the timer. A callback already running sees
                // the cleared flag and does not re-arm it in its finally block.
                lock (_timerLock)
                {
                    _isRunning = false;
                    _statusReportTimer.Change(-1, -1);
                }
                // Unsubscribed only after the timer is disarmed; a switch that lands before this
                // still starts a report, but its finally block sees _isRunning false and does not
                // re-arm.
                _pmCommunicator.SwitchedToSecondaryMaster -= OnMasterSwitched;
                _pmCommunicator.SwitchedToPrimaryMaster -= OnMasterSwitched;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                // Session sync is stopped before the communicator, and both run even if disarming
                // failed.
                _sessionSyncService.Stop();
                _pmCommunicator.Stop();
            }
        }

        /// <summary>
        /// Hands a status task to the internal event queue and blocks up to WaitForEventThreadMs
        /// for it. Only a Completed task with a non-null result yields data. A timeout, failure,
        /// abort, null result or exception is logged and gives an empty array, so the caller still
        /// sends a report with no connectors.
        /// </summary>
        private ConnectorStatusData[] GetConnectorStatusData()
        {
            using (var internalEvent = new ConnectorStatusForPowerMgmtTask())
            {
                try
                {
                    _internalEventQueue.Enqueue(internalEvent);
                    // After this wait a status of Running means the wait timed out rather than
                    // that the task finished.
                    internalEvent.WaitForTaskToComplete(WaitForEventThreadMs);
                    switch (internalEvent.Status)
                    {
                        case TaskInternalEventStatus.Completed:
                            if (internalEvent.Result == null)
                            {
                                _log.Error("ReportStatusToMaster failed: Result was null");
                            }
                            else
                            {
                                return internalEvent.Result.ToArray();
                            }

                            break;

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
                catch (Exception ex)
                {
                    _log.Error(ex, "ReportStatusToMaster failed during ConnectorStatusForPowerMgmtTask");
                }

                // Shared exit for every failure path; the using block disposes the task event on
                // both this and the success return.
                return new ConnectorStatusData[] { };
            }
        }

        /// <summary>
        /// Only sends when a primary master is enabled. Permute rewrites the caller's status
        /// objects in place, so after the call they hold grid-phase values rather than EVSE-phase
        /// values.
        /// </summary>
        public void ReportStatusToMasterAsync(ConnectorStatusData[] connectorStatuses)
        {
            if (_pmCommunicator.IsPrimaryMasterEnabled)
            {
                var settings = ChargePointSettingsProvider.Settings;
                Permute(connectorStatuses, settings.Evses);

                var request = new UpdateSlaveStatusRequest
                {
                    Connectors = connectorStatuses
                };
                _pmCommunicator.CallAsync(request);
            }
        }

        /// <summary>
        /// Short-status variant: the same gate applies, but only Current and Power are remapped
        /// because the short data has no consumption or session.
        /// </summary>
        public void ReportStatusToMasterAsync(ConnectorShortStatusData[] connectorShortStatuses)
        {
            if (_pmCommunicator.IsPrimaryMasterEnabled)
            {
                var settings = ChargePointSettingsProvider.Settings;
                Permute(connectorShortStatuses, settings.Evses);

                var request = new UpdateSlaveShortStatusRequest
                {
                    Connectors = connectorShortStatuses
                };
                _pmCommunicator.CallAsync(request);
            }
        }

        /// <summary>
        /// Does nothing unless a primary master is enabled. Otherwise the blocking master call runs
        /// on the thread pool, so the caller returns at once and the predicted departure time
        /// arrives later as a queued internal event.
        /// </summary>
        public void GetDepartureTimePrediction(string idTag)
        {
            if (_pmCommunicator.IsPrimaryMasterEnabled)
            {
                void InnerAction()
                {
                    var request = new GetChargingUserDepartureTimeRequest
                    {
                        ArrivalTime = DateTime.UtcNow,
                        IdTag = idTag
                    };
                    var response = CallMasterSync<GetChargingUserDepartureTimeResponse>(request);
                    _internalEventQueue.Enqueue(new DepartureTimeChangedInternalEvent(0, null, response.DepartureTime, true));
                }

                _threadCreator.QueueOnThreadPool("getDepartureTimePrediction", InnerAction);
            }
        }

        public TResponse CallMasterSync<TResponse>(RequestBase request) where TResponse : ResponseBase, new()
        {
            // Goes to the primary master only; the secondary is excluded.
            return _pmCommunicator.CallSync<TResponse>(request, true, false);
        }

        public void CallLocalMasterAsync(RequestBase request)
        {
            _pmCommunicator.CallLocalAsync(request);
        }

        /// <summary>
        /// Runs on the timer thread and also on master switches, so two reports may run at once.
        /// While the service runs, the finally block re-arms the timer, so any failure keeps reporting alive.
        /// </summary>
        private void ReportStatusToMaster()
        {
            // Settings are read once, so both the fallback current and the re-arm interval come
            // from the same snapshot taken when this report began.
            var settings = ChargePointSettingsProvider.Settings;
            try
            {
                var statusData = GetConnectorStatusData();
                Permute(statusData, settings.Evses);

                var updateRequest = new UpdateSlaveStatusRequest { Connectors = statusData, Model = _model };
                // Blocks until the master answers; an exception here lands in the catch below and
                // triggers the same fallback.
                var response = _pmCommunicator.CallSync<UpdateSlaveStatusResponse>(updateRequest);

                // Each configured EVSE gets its own event at the fallback current in amps. For
                // example, two EVSEs and a fallback of 6 give two events, each limiting one EVSE
                // to 6 A.
                if (response.UpdateFailed)
                {
                    // node is not in cluster
                    int maxOutput = settings.PowerManagement.MaxOutputCurrentWhenClusterCommFails;
                    _log.Info("SmartCluster update failed. Node not in cluster. Max output: " + maxOutput);
                    foreach (var evse in settings.Evses)
                    {
                        _internalEventQueue.Enqueue(new ConnectorMaxOutputInternalEvent(evse.EvseId, maxOutput, ChargingRateUnitType.Amp, SetpointSource.PowerManagement));
                    }
                }
            }
            catch
            {
                // Cluster network is not available
                int maxOutput = settings.PowerManagement.MaxOutputCurrentWhenClusterCommFails;
                _log.Info("SmartCluster communication failed. Max output: " + maxOutput);
                foreach (var evse in settings.Evses)
                {
                    _internalEventQueue.Enqueue(new ConnectorMaxOutputInternalEvent(evse.EvseId, maxOutput, ChargingRateUnitType.Amp, SetpointSource.PowerManagement));
                }
            }
            finally
            {
                lock (_timerLock)
                {
                    if (_isRunning)
                    {
                        // Change resets the due time, so a report triggered by a master switch
                        // pushes the next timed report a full interval later.
                        _statusReportTimer.Change(settings.PowerManagement.StatusSendInterval, TimeSpan.Zero);
                    }
                }
            }
        }

        /// <summary>
        /// Reports at once on the thread that raised the switch, so the new master gets status
        /// without waiting for the timer.
        /// </summary>
        private void OnMasterSwitched(object sender, EventArgs e)
        {
            ReportStatusToMaster();
        }

        private void OnSetChargeCurrentOutput(object sender, SetConnectorMaxOutputEventArgs args)
        {
            // Each entry in the request becomes one queued setpoint in amps, keyed by the entry's
            // ConnectorId.
            foreach (var output in args.Request.ConnectorMaxOutput)
            {
                _internalEventQueue.Enqueue(new ConnectorMaxOutputInternalEvent(output.ConnectorId, output.MaxOutput, ChargingRateUnitType.Amp, SetpointSource.PowerManagement));
            }
        }

        private void OnMeasureMaxCurrent(object sender, MeasureMaxCurrentEventArgs args)
        {
            // MaxCurrent is converted to float for the internal event.
            _internalEventQueue.Enqueue(new MeasureMaxCurrentInternalEvent(args.Request.ConnectorId, (float)args.Request.MaxCurrent));
        }

        private void OnStatusSendElapsed(object state)
        {
            ReportStatusToMaster();
        }

        /// <summary>
        /// Remaps each connector's per-phase Current and Power using the grid phase that each EVSE
        /// phase is wired to, as set in that EVSE's grid connection settings. A connector with no
        /// matching EVSE settings keeps its values unchanged.
        /// </summary>
        private static void Permute(ConnectorShortStatusData[] data, EvsesSettings evsesSettings)
        {
            foreach (ConnectorShortStatusData td in data)
            {
                EvseSettings settings = evsesSettings.GetEvseByConnectorId(td.ConnectorId);
                if (settings != null)
                {
                    GridConnectionSettings gcs = settings.GridConnection;
                    td.Current = td.Current.Permuted(gcs.EvseL1ConnectedToPhase.Index(), gcs.EvseL2ConnectedToPhase.Index(), gcs.EvseL3ConnectedToPhase.Index());
                    td.Power = td.Power.Permuted(gcs.EvseL1ConnectedToPhase.Index(), gcs.EvseL2ConnectedToPhase.Index(), gcs.EvseL3ConnectedToPhase.Index());
                }
            }
        }

        /// <summary>
        /// Same remap as the short overload, plus Consumption and the vehicle's phase in the
        /// current session.
        /// </summary>
        private static void Permute(ConnectorStatusData[] data, EvsesSettings evsesSettings)
        {
            foreach (ConnectorStatusData td in data)
            {
                EvseSettings settings = evsesSettings.GetEvseByConnectorId(td.ConnectorId);
                if (settings != null)
                {
                    GridConnectionSettings gcs = settings.GridConnection;
                    td.Current = td.Current.Permuted(gcs.EvseL1ConnectedToPhase.Index(), gcs.EvseL2ConnectedToPhase.Index(), gcs.EvseL3ConnectedToPhase.Index());
                    td.Power = td.Power.Permuted(gcs.EvseL1ConnectedToPhase.Index(), gcs.EvseL2ConnectedToPhase.Index(), gcs.EvseL3ConnectedToPhase.Index());
                    td.Consumption = td.Consumption.Permuted(gcs.EvseL1ConnectedToPhase.Index(), gcs.EvseL2ConnectedToPhase.Index(), gcs.EvseL3ConnectedToPhase.Index());
                    if (td.CurrentSession != null)
                    {
                        // Rewrites the session's EVSE-side phase as a grid phase. For example,
                        // with EVSE L1 wired to grid L3, a vehicle on L1 is reported as using L3.
                        switch (td.CurrentSession.PhaseUsedByVehicle)
                        {
                            case PhaseUsed.L1:
                                td.CurrentSession.PhaseUsedByVehicle = gcs.EvseL1ConnectedToPhase;
                                break;
                            case PhaseUsed.L2:
                                td.CurrentSession.PhaseUsedByVehicle = gcs.EvseL2ConnectedToPhase;
                                break;
                            case PhaseUsed.L3:
                                td.CurrentSession.PhaseUsedByVehicle = gcs.EvseL3ConnectedToPhase;
                                break;
                            // Any other phase value is passed on unchanged.
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Has no effect in this service.
        /// </summary>
        public void SwitchActive()
        {
        }
    }
}
