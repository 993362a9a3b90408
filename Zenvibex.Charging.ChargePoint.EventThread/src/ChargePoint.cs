/*
 * Runs a charge point's event loop. Start marks it running, saves the start time and sets up EVSEs
 * and subscribers, then blocks in ProcessEvents. ProcessEvents hands each batch of internal events
 * to the authentication processor, charging preparation, each EVSE and the postprocessor in that
 * order, then updates availability, handles reboot, stop and fault events, and publishes a state
 * snapshot. Stop, called from another thread, only queues a stopping event and waits until the
 * loop reaches InternalStop, which cleans up and signals a shared wait handle. Fault flags and
 * connector availability together decide the charge point state reported to the backoffice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.EventQueue;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.ChargePoint.EventThread.Pfc;
using Zenvibex.Charging.ChargePoint.Settings;
using PersistentEvseState = Zenvibex.Charging.ChargePoint.Common.PersistentState.PersistentEvseState;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    /// <summary>
    /// Owns the EVSE array and disposes it. The thread that calls Start runs every handler below,
    /// while Stop only enqueues and waits, so it can be called from another thread.
    /// </summary>
    internal class ChargePoint : IChargePoint, IDisposable
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IEvse[] _evses;
        private readonly IConnectorsController _connectorsController;

        /// <summary>
        /// Every read and write takes _lockThis. Monitor locks are reentrant, so Start and
        /// InternalStop can set this property while already holding the lock.
        /// </summary>
        private RunningState RunningState
        {
            get
            {
                lock (_lockThis)
                {
                    return _runningState;
                }
            }
            set
            {
                lock (_lockThis)
                {
                    if (value == _runningState)
                        return;

                    // Leaving Stopped resets the wait handle and entering Stopped sets it, so
                    // _setWhenStopped is signalled exactly while the state is Stopped. Stop waits
                    // on it.
                    if (_runningState == RunningState.Stopped)
                        _setWhenStopped.Reset();
                    if (value == RunningState.Stopped)
                        _setWhenStopped.Set();

                    _runningState = value;

                    // Starting and Started share one reason text, as do Stopping and Stopped.
                    // ReportChargePointState emits a status change only when the derived state
                    // actually differs.
                    if (value == RunningState.Starting || value == RunningState.Started)
                        ReportChargePointState("Charge point is starting");
                    if (value == RunningState.Stopping || value == RunningState.Stopped)
                        ReportChargePointState("Charge point is stopping");

                    // Runs under the lock. MakeEventThreadStateSnapshot catches its own
                    // exceptions, so a failed snapshot does not abort the transition.
                    MakeEventThreadStateSnapshot();
                }
            }
        }

        /// <summary>
        /// Compares the derived state with the cached _chargePointState. When they are equal, a
        /// charge point event is queued only if eventType is given. When they differ, a connector-0
        /// status change from old to new is queued and the cache is updated. reportUnavailable
        /// changes only the reported value: during a PowerFailure stop the cache becomes Faulted
        /// while the backoffice is told Unavailable.
        /// </summary>
        private void ReportChargePointState(string reason, EventTypeEnum? eventType = null, bool reportUnavailable = false)
        {
            var state = GetChargePointState();
            var reportedToBackoffice = reportUnavailable ? ChargePointState.Unavailable : state;
            if (state == _chargePointState)
            {
                if (eventType != null)
                {
                    _diagnosticEventQueue.EnqueueChargePointEvent(eventType.Value, reason, reportedToBackoffice.ToString());
                }
            }
            else
            {
                // When an event type is given, the reason is prefixed with it, e.g.
                // SystemNotification-PowerFailure.
                _diagnosticEventQueue.EnqueueStatusChange(0, _chargePointState.ToString(), reportedToBackoffice.ToString(), eventType == null ? reason : $"{eventType.ToString()}-{reason}", null, eventType);
                // The cache stores the derived state, not the possibly overridden reported value,
                // so the next comparison is against the real state.
                _chargePointState = state;
            }
        }

        /// <summary>
        /// Faults take precedence. Any set flag gives Faulted, even with operative connectors. With
        /// no faults, operative connectors give Available, and otherwise Unavailable.
        /// </summary>
        private ChargePointState GetChargePointState()
        {
            if (FaultFlags != FaultFlags.None)
                return ChargePointState.Faulted;
            if (_hasOperativeConnectors)
                return ChargePointState.Available;
            return ChargePointState.Unavailable;
        }

        public FaultFlags FaultFlags
        {
            get
            {
                return _faultFlags;
            }
            set
            {
                if (_faultFlags == value)
                    return;
                // The report runs after _faultFlags is assigned, so GetChargePointState sees the
                // new flags. The state transition caused by this change is therefore reported
                // by this report.
                _faultFlags = value;
                ReportChargePointState("Fault state changed: " + value.ToString());
            }
        }

        /// <summary>
        /// In this class it is only read, into the snapshot's IsRebootInProgress.
        /// </summary>
        private bool IsChargerRebooting { get; set; }


        private RunningState _runningState;
        private ChargePointState _chargePointState;
        /// <summary>
        /// Set by a ChangeAvailabilityTask for connector 0. While true, GetHasOperativeConnectors
        /// reports no operative connector, whatever the connector states are.
        /// </summary>
        private bool _temporarilyInoperative;
        /// <summary>
        /// Cached availability read by GetChargePointState. It is recomputed after each batch in
        /// UpdateAvailability and once more in InternalStop.
        /// </summary>
        private bool _hasOperativeConnectors;
        /// <summary>
        /// Written through the FaultFlags setter, which reports the change. It is also written
        /// directly in CheckOtherEvents, where reporting is done explicitly.
        /// </summary>
        private FaultFlags _faultFlags;
        private readonly object _lockThis = new object();
        /// <summary>
        /// Starts signalled, matching the Stopped state that Start requires. The RunningState
        /// setter keeps it in step.
        /// </summary>
        private readonly ManualResetEvent _setWhenStopped = new ManualResetEvent(true);
        private readonly IGuiController _guiController;

        private readonly IPrepareForCharging _prepareForCharging;
        private readonly AuthenticationProcessor _authenticationProcessor;
        private readonly InternalEventPostprocessor _internalEventPostprocessor;
        private readonly IInternalEventChecker _internalEventChecker;
        private readonly IGuiInformant _guiInformant;
        /// <summary>
        /// Filled by FillEventSubscribers. The order decides which handler sees each event batch
        /// first.
        /// </summary>
        private readonly List<IInternalEventSubscriber> _eventSubscribers = new List<IInternalEventSubscriber>();
        private readonly SessionTokenShell _sessionTokenShell;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;

        public ChargePoint(IConnectorsController connectorsController,
                           IEvse[] evses,
                           IGuiController guiController,
                           IPrepareForCharging prepareForCharging,
                           AuthenticationProcessor authenticationProcessor,
                           InternalEventPostprocessor internalEventPostprocessor,
                           IInternalEventChecker eventChecker,
                           IGuiInformant guiInformant,
                           SessionTokenShell sessionTokenShell,
                           IPfcToEvseCommunicator pfcToEvseCommunicator,
                           IDiagnosticEventQueue diagnosticEventQueue)
        {
            _evses = evses;
            _connectorsController = connectorsController;
            _guiController = guiController;

            _prepareForCharging = prepareForCharging;
            _authenticationProcessor = authenticationProcessor;
            _internalEventPostprocessor = internalEventPostprocessor;
            _internalEventChecker = eventChecker;

            _guiInformant = guiInformant;
            // The GUI informant is bound to the GUI controller's event queue before any events are
            // processed.
            _guiInformant.Initialize(guiController.EventQueue);

            _sessionTokenShell = sessionTokenShell;
            _diagnosticEventQueue = diagnosticEventQueue;
            _prepareForCharging.Initialize(_sessionTokenShell, pfcToEvseCommunicator);

            // With no persisted state, the charge point is assumed operative. Otherwise it is
            // operative if any saved EVSE is not marked inoperative, so an empty saved EVSE list
            // gives false.
            var persistentChargePointState = PersistentChargePointStateManager.Get();
            _hasOperativeConnectors = persistentChargePointState == null ||
                                      persistentChargePointState.Evses.Any(es => !es.Inoperative);
        }


        /// <summary>
        /// Blocks the calling thread. After setup it runs ProcessEvents until the state leaves
        /// Started, so it returns only after a stop or a failed setup.
        /// </summary>
        public void Start()
        {
            try
            {
                lock (_lockThis)
                {
                    // The check and the switch to Starting happen under one lock, so two
                    // concurrent Start calls cannot both pass.
                    if (RunningState != RunningState.Stopped)
                        throw new InvalidOperationException($"Start(): ChargePoint running state was {RunningState} but should be Stopped.");
                    RunningState = RunningState.Starting;
                }
                var persistentChargePointState = PersistentChargePointStateManager.Get();
                // This saved start time is later subtracted in InternalStop to accumulate the
                // total operating time.
                persistentChargePointState.ChargerStartTime = DateTime.UtcNow;
                PersistentChargePointStateManager.Save(persistentChargePointState);

                // Subscribers and EVSEs are prepared, and a snapshot is taken, before the event
                // checker starts listening. The first events therefore reach initialized handlers.
                FillEventSubscribers();
                InitializeEvses();
                MakeEventThreadStateSnapshot();
                _internalEventChecker.StartListening();
                _guiController.MakeChargePointStartedTransition();

                lock (_lockThis)
                {
                    RunningState = RunningState.Started;
                }

                ProcessEvents();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Exception in Start()");
                // Goes through the setter, so the new fault flag is reported and the derived state
                // becomes Faulted.
                FaultFlags |= FaultFlags.StartupFailure;
            }
        }

        /// <summary>
        /// Runs on the event thread, called from CheckOtherEvents. Each cleanup step has its own
        /// try, so one failure does not skip the rest. The outer catch ensures the state still
        /// reaches Stopped, which ends ProcessEvents and releases a waiting Stop.
        /// </summary>
        private void InternalStop(ChargePointStopReason reason)
        {
            _log.Info("InternalStop ({0}) started", reason);

            IDeviceResetManager deviceResetManager;
            try
            {
                lock (_lockThis)
                {
                    // A second stop while already stopping or stopped is logged and ignored.
                    if (RunningState == RunningState.Stopping || RunningState == RunningState.Stopped)
                    {
                        _log.Warn("InternalStop({0}), but RunningState is {1}", reason, RunningState);
                        return;
                    }
                    RunningState = RunningState.Stopping;
                }

                try
                {
                    _internalEventChecker.Stop();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Stopping internalEventChecker failed.");
                }

                try
                {
                    TimerServiceProvider.GetService().RemoveAllTimers();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Removing timers failed.");
                }

                try
                {
                    // Saves the meter value, with argument true, for every EVSE. An exception ends
                    // the loop for the remaining EVSEs.
                    foreach (var evse in _evses)
                        evse.EnergyMeter.SaveMeterValue(true);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Saving meter value failed.");
                }

                deviceResetManager = DriverProvider.Instance.DeviceResetManager;
                // A service-window shutdown suppresses the reboot. Any other reason is handed to
                // the reset manager as the reboot reason.
                if (reason == ChargePointStopReason.ServiceWindowRequestedShutdown)
                {
                    deviceResetManager.SuppressReboot("Shutting down due to ServiceWindowRequestedShutdown - won't attempt reboot.");
                }
                else
                {
                    deviceResetManager.RebootReason = reason;
                }
                // Refreshes the cached availability from current connector states and
                // _temporarilyInoperative.
                _hasOperativeConnectors = GetHasOperativeConnectors();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "");
            }

            lock (_lockThis)
            {
                RunningState = RunningState.Stopped;
            }

            try
            {
                var persistentChargePointState = PersistentChargePointStateManager.Get();
                // Adds the time since the saved start time. For example, a start at 10:00:00 and a
                // stop at 10:05:30 add five minutes thirty seconds. The total then passes through
                // StripMilliseconds before it is saved.
                persistentChargePointState.ChargerTotalOperatingTime += DateTime.UtcNow - persistentChargePointState.ChargerStartTime;
                persistentChargePointState.ChargerTotalOperatingTime = persistentChargePointState.ChargerTotalOperatingTime.StripMilliseconds();
                PersistentChargePointStateManager.Save(persistentChargePointState);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "");
            }

            _log.Info("InternalStop ({0}) finished", reason);
        }

        /// <summary>
        /// Does not stop directly. It queues a stopping event for the event thread and waits up to
        /// 6000 ms for _setWhenStopped. A timeout is only logged.
        /// </summary>
        public void Stop(ChargePointStopReason reason)
        {
            _log.Info("Stop ({0}) started", reason);

            var stopped = false;

            if (RunningState == RunningState.Stopped)
            {
                _log.Info("Stop: ChargePoint is already stopped.");
                stopped = true;
            }
            else
            {
                _internalEventChecker.EventQueue.Enqueue(new ChargePointStoppingInternalEvent(reason));

                // The WaitOne result is not used; the running state is read again instead to
                // decide the outcome.
                _setWhenStopped.WaitOne(6000);
                if (RunningState != RunningState.Stopped)
                {
                    _log.Error("Stop: ChargePoint has not stopped even after {0} ms wait", 6000);
                }
                else
                {
                    stopped = true;
                }
            }
            _log.Info("Stop ({0}) finished. Stopped = {1}", reason, stopped);
        }

        /// <summary>
        /// Matches each EVSE to its persisted entry by EvseId; an EVSE without a saved entry gets
        /// null. Every EVSE receives the same shutdown time from GetShutdownTime.
        /// </summary>
        private void InitializeEvses()
        {
            var persistentChargePointState = PersistentChargePointStateManager.Get();
            var shutdownTime = GetShutdownTime();

            foreach (var evse in _evses)
            {
                var persistentEvseState = persistentChargePointState.Evses.FirstOrDefault(es => es.EvseId == evse.EvseId);
                evse.Initialize(persistentEvseState, _sessionTokenShell, shutdownTime);
            }
        }

        /// <summary>
        /// Fixed order: authentication, charging preparation, each EVSE in array order, and the
        /// postprocessor last.
        /// </summary>
        private void FillEventSubscribers()
        {
            _eventSubscribers.Add(_authenticationProcessor);
            _eventSubscribers.Add(_prepareForCharging);
            _eventSubscribers.AddRange(_evses);
            _eventSubscribers.Add(_internalEventPostprocessor);
        }

        /// <summary>
        /// Returns at once unless Started. The first pass builds events from current connector
        /// statuses instead of blocking, so subscribers see the starting state; later passes block
        /// in WaitForEvents. An exception in a batch is logged and the loop goes on.
        /// </summary>
        private void ProcessEvents()
        {
            lock (_lockThis)
            {
                if (RunningState != RunningState.Started)
                {
                    _log.Debug("Exiting ProcessEvents due to RunningState = {0}", RunningState);
                    return;
                }
            }

            var first = true;
            do
            {
                try
                {
                    List<InternalEvent> recentEvents;

                    if (first)
                    {
                        var statuses = _connectorsController.Connectors.Select(c => c.Status).ToArray();
                        recentEvents = _internalEventChecker.GetEventsFromConnectorStatuses(statuses);

                        first = false;
                    }
                    else
                    {
                        recentEvents = _internalEventChecker.WaitForEvents(); // Blocking.
                    }
                    _log.Debug("Got {0} events", recentEvents.Count);

                    // Every subscriber gets the same batch and the checker's last connector
                    // statuses. If the state leaves Started partway through, the remaining
                    // subscribers are skipped for this batch.
                    foreach (var eventSubscriber in _eventSubscribers)
                    {
                        lock (_lockThis)
                        {
                            if (RunningState != RunningState.Started)
                                break;
                        }

                        eventSubscriber.ProcessEvents(recentEvents, _internalEventChecker.LastConnectorStatuses);
                    }

                    // Runs before CheckOtherEvents, so a stop in the same batch sees the updated
                    // availability.
                    UpdateAvailability(recentEvents);

                    // True means a stopping event was handled and InternalStop has run, so the
                    // snapshot and GUI update are skipped.
                    if (CheckOtherEvents(recentEvents))
                        break;

                    MakeEventThreadStateSnapshot();
                    _guiInformant.InformGuiController();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Exception in ProcessEvents");
                }
            } while (RunningState == RunningState.Started);

            _log.Debug("Exiting ProcessEvents due to RunningState = {0}", RunningState);
        }

        /// <summary>
        /// Handles reboot, stop, service button and fault events one at a time. After each event
        /// the reservation rule below runs. The method returns true right after a stopping event,
        /// so later events in that batch are not handled here.
        /// </summary>
        private bool CheckOtherEvents(List<InternalEvent> recentEvents)
        {
            var doBreak = false;
            foreach (var ev in recentEvents)
            {
                try
                {
                    switch (ev)
                    {

                        // A reboot request does not stop directly. It shows the reboot GUI
                        // trigger, ends all sessions and queues a stopping event with the same
                        // reason, which arrives in a later batch. Returning false skips the rest
                        // of this batch, including the reservation check.
                        case ChargePointRebootRequestedInternalEvent rebootRequested:
                            _guiInformant.RebootRequestedEventProposeForDisplay(GuiTrigger.REBOOT, new GuiTriggerData());
                            StopSessions.StopAllChargingSessions();

                            var stopEvent = new ChargePointStoppingInternalEvent(rebootRequested.Reason);
                            _internalEventChecker.EventQueue.Enqueue(stopEvent);
                            return false;

                        case ChargePointStoppingInternalEvent stoppingEvent:
                            {
                                // Flags are set directly below, bypassing the setter, so nothing
                                // is reported until the single explicit report at the end of this
                                // case.
                                doBreak = true;
                                _log.Info("Got ChargePointStoppingInternalEvent, reason: " + stoppingEvent.Reason.ToString());

                                switch (stoppingEvent.Reason)
                                {
                                    case ChargePointStopReason.PowerFailure:
                                        // The flags are set without the setter, so the stop is
                                        // reported once below, as Unavailable.
                                        _faultFlags |= FaultFlags.PowerLoss;
                                        // Save current info about charging session(s) to later recognize what charging was interrupted (for OCPP StopTransaction.Reason).
                                        lock (PersistentChargePointStateManager.Lock)
                                        {
                                            var persistentChargePointState = PersistentChargePointStateManager.Get();
                                            var changed = false;
                                            foreach (var evse in _evses)
                                            {
                                                switch (evse.State)
                                                {
                                                    case EvseState.Charging:
                                                    case EvseState.SuspendedEV:
                                                    case EvseState.SuspendedEVSE:
                                                        // An EVSE missing from the persisted state, or
                                                        // without a saved session, is skipped.
                                                        var persistentEvse = persistentChargePointState.Evses.FirstOrDefault(es => es.EvseId == evse.EvseId);
                                                        if (persistentEvse?.CurrentCharging == null)
                                                            continue;
                                                        persistentEvse.CurrentCharging.PowerLossTimeStamp = DateTime.UtcNow;
                                                        changed = true;
                                                        break;
                                                    default:
                                                        continue;
                                                }
                                            }
                                            if (changed)
                                                PersistentChargePointStateManager.Save(persistentChargePointState);
                                        }
                                        break;

                                    case ChargePointStopReason.PowerSupplyError:
                                        // PowerSupplyError sets its own flag. The reasons listed
                                        // next change no flags.
                                        _faultFlags |= FaultFlags.PowerSupplyError;
                                        break;

                                    case ChargePointStopReason.PowerOff:
                                    case ChargePointStopReason.DCContactorError:
                                    case ChargePointStopReason.EmergencyStop:
                                    case ChargePointStopReason.HardReset:
                                    case ChargePointStopReason.HeartbeatTimeout:
                                    case ChargePointStopReason.NotConfigured:
                                    case ChargePointStopReason.OSUpdateFailed:
                                    case ChargePointStopReason.Other:
                                    case ChargePointStopReason.Remote:
                                    case ChargePointStopReason.ServiceWindowRequestedShutdown:
                                    case ChargePointStopReason.SoftReset:
                                    case ChargePointStopReason.TimeChanged:
                                    case ChargePointStopReason.RestartToUpdateFirmware:
                                    case ChargePointStopReason.UserRequestedReset:
                                    case ChargePointStopReason.ConfigurationFactoryReset:
                                        break;

                                    // An unknown reason is logged and treated as a power supply
                                    // error.
                                    default:
                                        _log.Error("Unrecognized ChargePointStopping reason: " + stoppingEvent.Reason.ToString());
                                        _faultFlags |= FaultFlags.PowerSupplyError;
                                        break;
                                }

                                // Every connector of every EVSE is reported as Unavailable before
                                // the stop.
                                foreach (var evse in _evses)
                                {
                                    foreach (var cn in evse.Connectors)
                                    {
                                        _diagnosticEventQueue.EnqueueStatusChange(cn.ConnectorId, EvseState.Unavailable.Name(), "");
                                    }
                                }

                                // The backoffice is told Unavailable with a SystemNotification,
                                // even when the flags just set make the derived state Faulted.
                                ReportChargePointState(stoppingEvent.Reason.ToString(), EventTypeEnum.SystemNotification, true);
                                // InternalStop sets Stopped, so ProcessEvents exits once this
                                // method returns true.
                                InternalStop(stoppingEvent.Reason);
                            }
                            break;

                        case ServiceButtonPressedInternalEvent _:
                            _log.Info("Got ResetButtonPressedInternalEvent. ServiceWindow.exe should start now.");
                            _guiController.ShowServiceMenuNotification();
                            break;

                        // Toggles one flag directly and reports only if the derived state changes.
                        // Adding a second fault while already Faulted therefore logs the flags but
                        // sends no status change. The GUI gets FAULT_STATE_CLEARED only when no
                        // flag remains.
                        case FaultInternalEvent faultEvent:
                            {
                                var oldState = GetChargePointState();
                                if (faultEvent.Enable)
                                    _faultFlags |= faultEvent.Flag;
                                else
                                    _faultFlags &= ~faultEvent.Flag;
                                _log.Info("Fault state changed: {0}", _faultFlags);

                                if (oldState != GetChargePointState())
                                    ReportChargePointState(faultEvent.Enable ? faultEvent.Flag.ToString() : "");

                                _guiInformant.EvseProposeForDisplay(_faultFlags == FaultFlags.None ? GuiTrigger.FAULT_STATE_CLEARED : GuiTrigger.FAULT_STATE, new EvseGuiTriggerData(0));
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    if (ev == null)
                    {
                        _log.Error(ex, "InternalEvent was null");
                    }
                    else
                    {
                        _log.Error(ex, "Could not process {0}", ev.GetType().Name);
                    }
                }

                // Evaluated after every event. With the vendor extension, any fault cancels
                // reservations; without it, PowerLoss alone does not. For example, flags holding
                // only PowerLoss give zero after the mask, so reservations are cancelled only when
                // the extension is on.
                var cancelReservationOnChargerInoperative = ChargePointSettingsProvider.Settings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.ZenvibexExtensions);

                if (!cancelReservationOnChargerInoperative && (_faultFlags & ~FaultFlags.PowerLoss) > 0 ||
                    cancelReservationOnChargerInoperative && _faultFlags != FaultFlags.None)
                {
                    foreach (var evse in _evses)
                    {
                        evse.CancelReservations();
                    }
                }

                // The return comes after the reservation check for the stopping event itself.
                if (doBreak)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For each ChangeAvailabilityTask, cancels reservations on the EVSEs that own the target
        /// connector, or on all EVSEs for connector 0. Availability is then recomputed, and only a
        /// change is reported and passed to the authentication processor and charging preparation.
        /// </summary>
        private void UpdateAvailability(List<InternalEvent> recentEvents)
        {
            foreach (var ev in recentEvents)
            {
                if (ev is ChangeAvailabilityTask changeAvailabilityTask)
                {
                    foreach (var evse in _evses)
                    {
                        // Connector 0 matches every EVSE that has at least one connector.
                        if (evse.Connectors.Where(conn => conn.ConnectorId == changeAvailabilityTask.Parameters.ConnectorId || changeAvailabilityTask.Parameters.ConnectorId == 0).Any())
                        {
                            evse.CancelReservations();
                        }
                    }
                    // The flag is overwritten only by connector-0 tasks. Only connector-0 tasks
                    // are answered here with Accepted.
                    if (changeAvailabilityTask.Parameters.ConnectorId == 0)
                        _temporarilyInoperative = changeAvailabilityTask.Parameters.Type == AvailabilityType.Inoperative;
                    if (changeAvailabilityTask.Parameters.ConnectorId == 0)
                        changeAvailabilityTask.TaskFinished(new ChangeAvailabilityTaskResult(AvailabilityStatus.Accepted), null);
                }
            }
            var isConnectorOperative = GetHasOperativeConnectors();
            if (_hasOperativeConnectors == isConnectorOperative)
                return;
            _hasOperativeConnectors = isConnectorOperative;
            ReportChargePointState("Charge point availability changed");
            _authenticationProcessor.IsOperative = _hasOperativeConnectors;
            _prepareForCharging.IsOperative = _hasOperativeConnectors;
        }

        /// <summary>
        /// False while temporarily inoperative. Otherwise true if any connector's last state is not
        /// Unavailable, so a charge point with no connectors counts as inoperative.
        /// </summary>
        private bool GetHasOperativeConnectors()
        {
            if (_temporarilyInoperative)
                return false;
            return _evses.SelectMany(e => e.Connectors).Any(c => c.LastState.State != ConnectorStateEnum.Unavailable);
        }

        /// <summary>
        /// Collects charging preparation info, each EVSE's info in array order, and charge point
        /// info into one snapshot and publishes it. Errors are logged and swallowed, since this is
        /// also called inside the RunningState setter while the lock is held.
        /// </summary>
        private void MakeEventThreadStateSnapshot()
        {
            try
            {
                var snapshot = new EventThreadStateSnapshot();

                snapshot.PrepareForCharging = _prepareForCharging.GetInfo();

                snapshot.Evses = new EvseInfo[_evses.Length];
                for (var i = 0; i < _evses.Length; i++)
                    snapshot.Evses[i] = _evses[i].GetInfo();

                snapshot.ChargePoint = GetChargePointInfo();

                EventThreadStateSnapshotProvider.Set(snapshot);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "");
            }
        }

        /// <summary>
        /// ChargerState comes from the GUI controller, while the fault flags are read through the
        /// public property.
        /// </summary>
        private ChargePointStateInfo GetChargePointInfo()
        {
            return new ChargePointStateInfo
            {
                IsRebootInProgress = IsChargerRebooting,
                FaultFlags = FaultFlags,
                ChargerState = _guiController.GetChargerState()
            };
        }

        /// <summary>
        /// Passes false, which skips EVSE disposal. Only an explicit Dispose releases the EVSEs.
        /// </summary>
        ~ChargePoint()
        {
            Dispose(false);
        }

        /// <summary>
        /// Takes the timestamp of the single event on page 2 of a page-size-1 listing ordered by
        /// eventId descending, and combines it with the persisted state's timestamp through
        /// Utils.Max. It falls back to the current UTC time when that result is null.
        /// </summary>
        private static DateTime GetShutdownTime()
        {
            IEventRepository eventRepository = EventRepositoryFactory.Create();
            var lastChargerEvent = eventRepository.ListEvents(orderByColumn: "eventId", orderDirection: OrderDirection.DESCENDING,
                    pageSize: 1, pageNumber: 2)
                .FirstOrDefault();
            var lastChargerEventTimestamp = lastChargerEvent?.Timestamp;

            var pChargePointState = PersistentChargePointStateManager.Get();
            var persistentChargePointStateTimestamp = pChargePointState.Timestamp;
            return Utils.Max(lastChargerEventTimestamp, persistentChargePointStateTimestamp) ?? DateTime.UtcNow;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// With disposing true, each EVSE in the array is disposed. With false, nothing is done.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (IEvse evse in _evses)
                {
                    evse.Dispose();
                }
            }
        }
    }
}
