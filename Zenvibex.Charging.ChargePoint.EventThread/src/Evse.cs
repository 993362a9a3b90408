using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Comm;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.ChargePoint.Common.Time;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Gui.Common;
using Phase3 = Zenvibex.Charging.Common.BE.Phase3;
using Phase3Total = Zenvibex.Charging.Common.BE.Phase3Total;
using AuthorizationStatus = Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE.AuthorizationStatus;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal partial class Evse : IEvse, IInternalEventSubscriber, IDisposable
    {
        #region Instance fields

        /// <summary>
        /// Change margins for the short status reports. See GetConnectorShortStatusData.
        /// </summary>
        private const float CurrentReportMargin = 0.2f;
        /// <summary>
        /// Checked against the largest absolute change of any phase or of the total in active power
        /// since the last short report. The change must exceed the margin; an equal change does not
        /// trigger a report.
        /// </summary>
        private const float PowerReportMargin = 0.2f;
        /// <summary>
        /// Ten times smaller than the current and power margins because it is compared with
        /// consumption values that were already divided by 1,000,000. For example, a per-phase
        /// difference of 0.021 triggers a report and 0.02 does not.
        /// </summary>
        private const float ConsumptionReportMargin = 0.02f;

        /// <summary>
        /// Period of the current-from-power adjustment, started by watt setpoints.
        /// </summary>
        private static readonly TimeSpan CurrentFromPowerAdjustmentPeriod = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Created with the EVSE id in its name, so log lines from several EVSEs on one charge
        /// point can be told apart.
        /// </summary>
        private readonly ILogger _log;

        /// <summary>
        /// Receives display proposals tagged with this EVSE's id from initialisation, from state
        /// changes in ProposeForDisplay and from charging mode and departure time changes.
        /// </summary>
        private readonly IGuiInformant _guiInformant;

        #endregion

        #region Constructor

        /// <summary>
        /// Sends the StartTransaction call when StartSession creates a session.
        /// </summary>
        private readonly ICommHandler _commHandler;

        /// <summary>
        /// Every write to its input registers happens inside a lock on its InputLock.
        /// ReadRequestReceived is also read when the Modbus communication state changes.
        /// </summary>
        private readonly IModbusServer _modbusServer;

        /// <summary>
        /// Status reports to the master are handed to it from background tasks, so its calls never
        /// run on the event thread.
        /// </summary>
        private readonly IPowerManagementService _powerManagementService;

        /// <summary>
        /// Beeps when StartSession has created a new session.
        /// </summary>
        private readonly IBeeper _beeper;

        /// <summary>
        /// Tells whether any connector of this EVSE is reserved, accepts new reservations and maps
        /// local reservation ids to backend ids for the start transaction request.
        /// </summary>
        private readonly Services.IReservationManager _reservationManager;

        /// <summary>
        /// Saves each new session to get its id, stores the backend transaction id from the backend
        /// response, and looks up sessions for GetUserIdentificationType. Departure and disconnect
        /// time updates create their own repository through the factory instead.
        /// </summary>
        private readonly DAL.Repositories.IChargingSessionRepository _chargingSessionRepository;

        /// <summary>
        /// Supplies the km per kWh and battery capacity copied into a new session. Vehicle 0 is the
        /// fallback when the user has none.
        /// </summary>
        private readonly DAL.Repositories.IUserVehicleRepository _userVehicleRepository;

        private readonly DAL.Repositories.IUserIdentificationRepository _userIdentificationRepository;

        /// <summary>
        /// Holds the metering of the active session. It receives the session start, the energy and
        /// duration limits and the backend transaction id, and is disposed together with this EVSE.
        /// </summary>
        private readonly Zenvibex.Charging.ChargePoint.Common.IEnergyMeterService _energyMeterService;

        /// <summary>
        /// Notified with the connector id whenever charging starts, both on a new session and on a
        /// plug-and-charge restore.
        /// </summary>
        private readonly Services.ChargingProfiles.IChargingProfilesManager _chargingProfilesManager;

        /// <summary>
        /// Creates and removes the timers whose ids are kept below. A ringing timer comes back as a
        /// TimerRingInternalEvent and is matched by id in HandleTimerRangEvent.
        /// </summary>
        private readonly ITimerService _timerService;

        /// <summary>
        /// Collects status changes, EVSE events and other events for diagnostics. Session ids are
        /// passed as int in some calls and as long in ReportStatusChange.
        /// </summary>
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;

        /// <summary>
        /// Used for card payments. Both of its calls here are queued on the thread pool, so a slow
        /// payment provider does not stall event handling.
        /// </summary>
        private readonly Services.IPaymentService _paymentService;

        private readonly IThreadCreator _threadCreator;

        /// <summary>
        /// Set in Initialize. HandleConnectorStateChanged takes a waiting token from it to start a
        /// session; a null result means no token is waiting.
        /// </summary>
        private SessionTokenShell _sessionTokenShell;

        /// <summary>
        /// Compared with ringing timer ids to report a cable that was not unplugged after charging.
        /// StartSession removes the timer if an id is set.
        /// </summary>
        private int? _disconnectTimerId;

        /// <summary>
        /// Id of the periodic timer that triggers short status reports while a session runs. It is
        /// cleared when the timer rings with no active session.
        /// </summary>
        private int? _reportToMasterTimerId;

        /// <summary>
        /// One-shot timer set when Initialize restores a session. When it rings, the restored
        /// session is closed if the car is not ready.
        /// </summary>
        private int? _sessionRestoreTimerId;

        /// <summary>
        /// Non-null only while a watt setpoint is in effect. A null value means no periodic current
        /// adjustment is running.
        /// </summary>
        private int? _currentFormPowerAdjustmentTimerId;

        /// <summary>
        /// The last current, power and consumption values sent to power management. Short status
        /// reports compare against them, and both full and short reports overwrite them.
        /// </summary>
        private Phase3 _lastCurrent;

        private Phase3Total _lastPower;

        private Phase3Total _lastConsumption;

        /// <summary>
        /// Used to filter events and tasks, to pick the Modbus register set and to find this EVSE
        /// in the persistent charge point state.
        /// </summary>
        public int EvseId { get; }

        /// <summary>
        /// Connector-scoped events and tasks are matched against the ConnectorId values in this
        /// list. An id not found here belongs to another EVSE.
        /// </summary>
        public IList<IConnectorLogic> Connectors { get; }

        /// <summary>
        /// Read directly for the meter value at session start and for the current, power and meter
        /// values in power management reports.
        /// </summary>
        public IEnergyMeter EnergyMeter { get; }

        /// <summary>
        /// Only stores its dependencies; no timer, hardware or repository call happens here.
        /// Initialize must run before ProcessEvents, because event handling relies on the session
        /// token shell and the initial State set there.
        /// </summary>
        public Evse(int evseId, IEnumerable<IConnectorLogic> connectors, IGuiInformant guiInformant,
            IEnergyMeter energyMeter,
            Services.IReservationManager reservationManager,
            DAL.Repositories.IChargingSessionRepository chargingSessionRepository,
            DAL.Repositories.IUserVehicleRepository userVehicleRepository,
            DAL.Repositories.IUserIdentificationRepository userIdentificationRepository,
            ICommHandler commHandler,
            IModbusServer modbusServer,
            IPowerManagementService powerManagementService,
            IBeeper beeper,
            Zenvibex.Charging.ChargePoint.Common.IEnergyMeterService energyMeterService,
            Services.ChargingProfiles.IChargingProfilesManager chargingProfilesManager,
            ITimerService timerService,
            IDiagnosticEventQueue diagnosticEventQueue,
            Services.IPaymentService paymentService,
            IThreadCreator threadCreator)
        {
            _log = LoggerFactory.CreateLogger("Evse " + evseId);

            _guiInformant = guiInformant;
            _reservationManager = reservationManager;
            _chargingSessionRepository = chargingSessionRepository;
            _userVehicleRepository = userVehicleRepository;
            _userIdentificationRepository = userIdentificationRepository;
            _commHandler = commHandler;
            _modbusServer = modbusServer;
            _powerManagementService = powerManagementService;
            _beeper = beeper;
            _energyMeterService = energyMeterService;
            _chargingProfilesManager = chargingProfilesManager;
            _timerService = timerService;
            _diagnosticEventQueue = diagnosticEventQueue;
            _paymentService = paymentService;
            _threadCreator = threadCreator;

            EvseId = evseId;
            // Copied into an array, so the connector list is fixed for the lifetime of the EVSE.
            Connectors = connectors.ToArray();
            EnergyMeter = energyMeter;
        }

        ~Evse()
        {
            // The finalizer passes false, so the meter service is disposed only by an explicit
            // Dispose.
            Dispose(false);
        }

        /// <summary>
        /// Releases the energy meter service passed to the constructor. Nothing else held by the
        /// EVSE is released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _energyMeterService.Dispose();
            }
        }

        #endregion


        #region Initialisation (after restart)

        /// <summary>
        /// Called before the system start accepting charging sessions.
        /// This octet is used to set up initial state iresp. restore the state from DB and / or the previous charging session (if not shut down properly).
        /// </summary>
        /// <param name="persistentState">Evse's state saved on last shut-down. Can be NULL.</param>
        /// <param name="sessionTokenShell"></param>
        /// <param name="shutdownTime">The time when the system stopped operating last time.</param>
        public void Initialize(PersistentEvseState persistentState, SessionTokenShell sessionTokenShell, DateTime shutdownTime)
        {
            // Read once into a local, so every step of the initialisation works with the same
            // settings object even if the provider changes its value meanwhile.
            ChargePointSettings settings = Settings.ChargePointSettingsProvider.Settings;

            // A missing persistent state counts as operative. Only an explicit true restores the
            // inoperative flag.
            _basicStates.Inoperative = persistentState?.Inoperative == true;
            // Asks the reservation manager about all connectors of this EVSE. Reservations
            // cancelled further down do not update this flag.
            _basicStates.Reserved = IsReserved();
            // Faults start cleared after a restart. Only the meter type check below can set one
            // during initialisation.
            _basicStates.FaultFlags = EvseFaultFlags.None;
            // Initial states come from the first connector. Construction and this line need at
            // least one connector.
            _basicStates.ConnectorState = Connectors.First().LastState.State;
            _sessionTokenShell = sessionTokenShell;
            _basicStates.HasPermanentCable = Connectors.First().HasPermanentCable;

            // State is computed before the restore so SynchroniseConnectorAvailability can
            // immediately unlock and disable the connectors of an EVSE that was left inoperative.
            State = _basicStates.ToEvseState();

            SynchroniseConnectorAvailability(State);

            // The pattern match also covers a null persistent state and a state without a session.
            // In both cases the else branch runs.
            if (persistentState?.CurrentCharging is PersistentChargingState persistentChargingState)
            {
                // A stored session whose connector is not on this EVSE restores nothing. It also
                // skips the else branch, so idle charging on the connectors is left running in
                // that case.
                var connectorLogic = GetConnectorLogic(persistentChargingState.ConnectorId);
                if (connectorLogic != null)
                {
                    // The restored session keeps its stored id, connector, limits and backend id,
                    // which are handed to the meter service further down.
                    _chargingSession = ChargingSession.From(persistentChargingState);

                    // giving the credit to VID unit since we don't know exactly when the power was cut off.
                    _chargingSession.EndTimeUtc = shutdownTime;

                    // in case that the vehicle is still connected, the charging will be restored by connector state transition. But if not, the restored session will be closed.
                    _sessionRestoreTimerId = _timerService.AddTimer(new TimerSpecification
                    {
                        Type = TimerType.SessionRestoreCheck,
                        DueTime = settings.Authorization.SessionRestoreCheckTimeout,
                        RemoveTimerAfterRing = true
                    });

                    // The connector is asked to charge even outside plug-and-charge mode. The
                    // restore timer above then closes the session if the car does not become ready
                    // in time.
                    connectorLogic.StartCharging();

                    // In plug-and-charge mode, a restored session resumes charging immediately
                    // instead of waiting for authorisation.
                    if (settings.Authorization.Type == AuthorizationType.PlugAndCharge)
                    {
                        // Discovery runs first so the connector learns the vehicle limits.
                        // StartCharging then starts the meter session, the report timer and the
                        // departure time register, and the profiles manager is told last.
                        connectorLogic.StartChargingLimitsDiscovery();
                        StartCharging(settings);
                        _chargingProfilesManager.ChargingStarted(_chargingSession.ConnectorId);
                    }
                }
            }
            else
            {
                // Without a session to restore and outside plug-and-charge mode, any charging left
                // running on the connectors is stopped.
                if (settings.Authorization.Type != AuthorizationType.PlugAndCharge)
                {
                    // Each connector is stopped regardless of its current state. A connector that
                    // is not charging simply receives the stop request.
                    foreach (var connector in Connectors)
                    {
                        // terminate any idle charging on the connectors
                        connector.StopCharging();
                    }
                }
            }

            // When nothing was restored, this uses the default session object created with the
            // field.
            var connectorToReportTo = Connectors.FirstOrDefault(c => c.ConnectorId == _chargingSession.ConnectorId);
            // When no connector matches, the state taken from the first connector above stays in
            // place.
            if (connectorToReportTo != null)
            {
                _basicStates.ConnectorState = connectorToReportTo.LastState.State;
            }

            lock (_modbusServer.InputLock)
            {
                const uint connectorStateBaseRegister = 0;
                const uint incrementPerPort = 100;

                // EVSE 1 uses the register as defined. Any other EVSE id uses the register plus
                // 100. The base constant is 0, so it adds nothing.
                var registerAddress = EvseId == EvseIds.Evse1Id ? InputRegister.ConnectorState : (connectorStateBaseRegister + InputRegister.ConnectorState + incrementPerPort);
                // The register gets the first connector's state cast to ushort, even when the
                // restored session runs on another connector.
                _modbusServer.SetInput(registerAddress, (ushort)Connectors.First().LastState.State);
            }

            // A meter of unknown type marks the EVSE as faulted and drops its reservations.
            // Charging needs the meter.
            if (EnergyMeter.MeterType == Settings.MeterType.Unknown)
            {
                // Combined with |= so other flags would be kept, although the flags were cleared
                // just above.
                _basicStates.FaultFlags |= EvseFaultFlags.MeterMalfunction;
                CancelReservations();
            }

            // Reservations are dropped in plug-and-charge mode because a plugged vehicle starts
            // charging without identification.
            if (settings.Authorization.Type == AuthorizationType.PlugAndCharge)
            {
                CancelReservations();
            }

            // Recomputed because the restored session, the meter check and the cancelled
            // reservations may have changed the basic states since the first computation.
            State = _basicStates.ToEvseState();

            // Only these states propose a start-up screen. Available and Preparing leave the
            // display as it is.
            switch (State)
            {
                case EvseState.Available:
                case EvseState.Preparing:
                    break;
                case EvseState.Charging:
                    _guiInformant.EvseProposeForDisplay(GuiTrigger.Authorised, new EvseGuiTriggerData(EvseId));
                    break;
                case EvseState.Unavailable:
                    _guiInformant.EvseProposeForDisplay(GuiTrigger.Unavailable, new EvseGuiTriggerData(EvseId));
                    break;
                case EvseState.Faulted:
                    _guiInformant.EvseProposeForDisplay(GuiTrigger.Faulted, new EvseGuiTriggerData(EvseId));
                    break;
                default:
                    // Any other state with an active session on this EVSE closes that session as a
                    // power loss.
                    if (_chargingSession.IsActive && Connectors.FirstOrDefault(c => c.ConnectorId == _chargingSession.ConnectorId) != null)
                    {
                        StopSessionAndCharging(ChargingSessionStopReason.PowerLoss, settings);
                    }

                    break;
            }

            // A failure while handing the restored session to the meter service is only logged.
            // Initialisation still reports the initial state.
            try
            {
                // The meter service only learns about a session when it is still active after the
                // steps above. A session closed in the default branch of the switch is not
                // restarted here.
                if (_chargingSession.IsActive)
                {
                    // The meter session is started before the limits and the backend id, which are
                    // applied to it.
                    _energyMeterService.StartSession(_chargingSession.Id, _chargingSession.ConnectorId, _chargingSession.MeterValueAtStart, _chargingSession.PlannedEnergyConsumption);
                    if (_chargingSession.EnergyLimitWh != null)
                    {
                        // The stored limit is in Wh and the meter service takes kWh. For example,
                        // 15000 Wh becomes 15.
                        _energyMeterService.SetEnergyLimitKWh(_chargingSession.EnergyLimitWh.Value / 1000f);
                    }

                    if (_chargingSession.DurationLimit != null)
                    {
                        _energyMeterService.SetDurationLimit(_chargingSession.DurationLimit.Value);
                    }

                    if (_chargingSession.BackendId != null)
                    {
                        // The backend id is passed only when the backend confirmed the transaction
                        // before the shutdown. Otherwise it arrives later through the transaction
                        // started response.
                        _energyMeterService.SetBackendTransactionId(_chargingSession.BackendId.Value);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error restoring previous charging session");
            }

            // The initial state is always reported, even when it matches what was reported before
            // shutdown.
            ReportStatusChange("Initial Evse state", settings);

        }

        #endregion

        #region State

        public EvseState State { get; private set; }

        /// <summary>
        /// Gets a general info about a connector.
        /// </summary>
        /// <returns>Current state of the connector.</returns>
        private EvseState GetReportingState(ChargePointSettings settings)
        {
            // The raw State is kept for Modbus and internal decisions. Only the diagnostic and
            // external reports go through this mapping.
            EvseState stateToReport = State;

            // in plug-and-charge mode, on permanent cables, report preparing as available
            // as long as the cable isn't physically connected to the vehicle.

            if (stateToReport == EvseState.Preparing
                && settings.Authorization.Type == AuthorizationType.PlugAndCharge
                && Connectors.Any(c => c.HasPermanentCable && !c.LastState.PlugConnectedIntoVehicle))
            {
                return EvseState.Available;
            }

            return stateToReport;
        }

        /// <summary>
        /// The flags every EVSE state is computed from: inoperative, reserved, fault flags,
        /// connector state, permanent cable and firmware installation. State is only ever the
        /// result of ToEvseState on these.
        /// </summary>
        private readonly EvseBasicStates _basicStates = new EvseBasicStates();

        /// <summary>
        /// Holds the single session of this EVSE. It starts as a default, inactive instance and is
        /// replaced wholesale by StartSession, so IsActive rather than null marks whether a session
        /// exists.
        /// </summary>
        private ChargingSession _chargingSession = new ChargingSession();

        /// <summary>
        /// Builds a snapshot for other threads and the display. The session fields are copied even
        /// when no session is active, so callers must check ChargingData.IsActive.
        /// </summary>
        public EvseInfo GetInfo()
        {
            var settings = Settings.ChargePointSettingsProvider.Settings;

            // ConnectorFault is the first fault other than None found across the connectors, or
            // the default value when none is faulted.
            var info = new EvseInfo
            {
                EvseId = EvseId,
                State = GetReportingState(settings),
                ConnectorFault = Connectors.Select(c => c.LastState.FaultCode).FirstOrDefault(f => f != ConnectorFault.None),
                FaultFlags = _basicStates.FaultFlags,

                ChargingData = new ChargingData()
            };

            // ChargingData
            var connectorLogic = GetConnectorLogic(_chargingSession.ConnectorId);

            // The connector lookup above returns null when the session's connector is not on this
            // EVSE, for example for the default session. In that case the three limit fields
            // further down stay at their defaults.
            info.ChargingData.MeterValueAtStart = _chargingSession.MeterValueAtStart.Total;
            info.ChargingData.ChargingSessionId = _chargingSession.Id;
            info.ChargingData.ChargingMode = _chargingSession.ChargingMode;
            info.ChargingData.ProposedDepartureTime = _chargingSession.ProposedDepartureTime;
            info.ChargingData.SelectedDepartureTime = _chargingSession.SelectedDepartureTime;
            // Specified as soon as a selected departure time exists; otherwise the proposed time
            // is in use.
            info.ChargingData.DepartureTimeMode = _chargingSession.SelectedDepartureTime != null ? DepartureTimeMode.Specified : DepartureTimeMode.Proposed;
            info.ChargingData.StartTimeUtc = _chargingSession.StartTimeUtc;
            info.ChargingData.EndTimeUtc = _chargingSession.EndTimeUtc;
            info.ChargingData.KmPerKWh = _chargingSession.KmPerKWh;
            info.ChargingData.IsActive = _chargingSession.IsActive;

            // the whole session can be deactivated when the connector is plugged out (plug and charge mode)
            info.ChargingData.IsCableInCar = Connectors.Any(c => c.LastState.PlugConnectedIntoVehicle);
            // Both cable flags are true if any connector reports them, so one connector in a
            // vehicle is enough.
            info.ChargingData.IsCableInCharger = Connectors.Any(c => c.LastState.PlugConnectedIntoCharger);

            if (connectorLogic != null)
            {
                info.ChargingData.MaxCurrentOnConnector = connectorLogic.ChargingLimits.VehicleMaxCurrentA;
                info.ChargingData.TargetCurrentOnConnector = connectorLogic.LastChargingCurrentSetpoint;
                info.ChargingData.PhaseUsed = connectorLogic.ChargingLimits.PhaseUsedByVehicle;
            }

            return info;
        }

        /// <summary>
        /// Cancels every Accepted reservation that belongs to one of this EVSE's connectors, using
        /// a fresh repository from the factory. Reservations of other EVSEs in the same list are
        /// left untouched.
        /// </summary>
        public void CancelReservations()
        {
            if (IsReserved())
            {
                DAL.Repositories.IChargingReservationRepository repository = DAL.Repositories.ChargingReservationRepositoryFactory.Create();
                foreach (var reservation in repository.ListChargingReservations(status: ChargingReservationStatus.Accepted))
                {
                    if (Connectors.Any(c => c.ConnectorId == reservation.ConnectorId))
                    {
                        repository.CancelChargingReservation(reservation.ChargingReservationId, ChargingReservationStatus.CancelledLocally);
                    }
                }
            }
        }

        private bool IsReserved()
        {
            // True when at least one connector of this EVSE is reserved.
            return _reservationManager.AnyReserved(Connectors.Select(c => c.ConnectorId));
        }

        #endregion

        #region Event handling

        /// <summary>
        /// Entry point for a batch of events on the event thread. The same list goes to every
        /// connector and then through the dispatch below, so every EVSE sees every event and each
        /// handler must check whether the event is meant for it.
        /// </summary>
        public void ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses)
        {
            ChargePointSettings settings = Settings.ChargePointSettingsProvider.Settings;

            // Connector logic processes the whole batch first, so the EVSE handlers below see the
            // connectors' updated LastState.
            foreach (var connectorLogic in Connectors)
            {
                connectorLogic.ProcessEvents(events, connectorStatuses);
            }


            foreach (var evt in events)
            {
                try
                {
                    // Captured before the handler runs, so a handler that assigns State directly,
                    // as the reservation handlers do, is still reported here as a change.
                    EvseState oldState = State;

                    // C# takes the first matching case, so an event type deriving from a type
                    // listed earlier would go to that earlier handler. Events that match no case
                    // still go through the state recompute below.
                    switch (evt)
                    {
                        case AuthenticationCancelledInternalEvent authenticationCancelledInternalEvent:
                            HandleAuthenticationCancelled(authenticationCancelledInternalEvent);
                            break;
                        case AuthorizedAndReadyToChargeInternalEvent authorizedAndReadyToChargeEvent:
                            HandleAuthorizedAndReadyToCharge(authorizedAndReadyToChargeEvent);
                            break;
                        case ChargePointSettingsReloadInternalEvent chargePointSettingsReloadInternalEvent:
                            HandleChargePointSettingsReload(chargePointSettingsReloadInternalEvent);
                            break;
                        case ChargePointStoppingInternalEvent _:
                            HandleChargePointStopping();
                            break;
                        case ChargingModeChangedInternalEvent chargingModeChangedEvent:
                            HandleChargingModeChanged(chargingModeChangedEvent, settings);
                            break;
                        // Connector state changes can start or stop sessions, so this is where
                        // most session lifecycle changes begin.
                        case ConnectorInternalEvent connectorStatusChangedEvent:
                            HandleConnectorStatusChanged(connectorStatusChangedEvent, settings);
                            break;
                        case DepartureTimeChangedInternalEvent departureTimeChangedInternalEvent:
                            HandleDepartureTimeChanged(departureTimeChangedInternalEvent, settings);
                            break;
                        case ChangeChargingModeTask changeChargingModeTask:
                            HandleChangeChargingModeAndDepartureTime(changeChargingModeTask, settings);
                            break;
                        case ChangeChargingRateTask changeChargingRateInternalTask:
                            HandleChangeChargingRate(changeChargingRateInternalTask);
                            break;
                        case ChangeAvailabilityTask changeAvailabilityInternalTask:
                            HandleChangeAvailability(changeAvailabilityInternalTask);
                            break;
                        case RemoteStopTransactionTask remoteStopTransactionTask:
                            HandleRemoteStopTransaction(remoteStopTransactionTask, settings);
                            break;
                        case StopChargingInternalEvent stopChargingInternalEvent:
                            HandleStopCharging(stopChargingInternalEvent, settings);
                            break;
                        case StopChargingTask stopChargingInternalTask:
                            HandleStopChargingTask(stopChargingInternalTask, settings);
                            break;
                        case TransactionStartedResponseInternalEvent transactionStartedInternalEvent:
                            HandleTransactionStartedResponseEvent(transactionStartedInternalEvent, settings);
                            break;
                        case TimerRingInternalEvent timerRingInternalEvent:
                            HandleTimerRangEvent(timerRingInternalEvent, settings);
                            break;
                        case ChargingLimitsDiscoveredInternalEvent chargingLimitDiscoveredInternalEvent:
                            HandleChargingLimitsDiscoveredEvent(chargingLimitDiscoveredInternalEvent, settings);
                            break;
                        case ConnectorMaxOutputInternalEvent connectorMaxOutputInternalEvent:
                            HandleConnectorMaxOutputEvent(connectorMaxOutputInternalEvent);
                            break;
                        case MeasureMaxCurrentInternalEvent measureMaxCurrentInternalEvent:
                            HandleMeasureMaxCurrent(measureMaxCurrentInternalEvent);
                            break;
                        case ConnectorStatusForPowerMgmtTask connectorStatusForPowerMgmtTask:
                            HandleConnectorStatusForPowerMgmtTask(connectorStatusForPowerMgmtTask);
                            break;
                        case UnlockConnectorTask unlockConnectorTask:
                            HandleUnlockConnectorTask(unlockConnectorTask, settings);
                            break;
                        case TriggerMessageTask triggerMessageTask:
                            HandleTriggerMessageEvent(triggerMessageTask);
                            break;
                        case EvseFaultInternalEvent evseFaultInternalEvent:
                            HandleEvseFault(evseFaultInternalEvent, settings);
                            break;
                        case CurrentDetectedInternalEvent _:
                            HandleCurrentDetected();
                            break;
                        case ReserveNowTask reserveNowTask:
                            HandleReserveNowTask(reserveNowTask);
                            break;
                        case CancelReservationTask cancelReservationTask:
                            HandleCancelReservationTask(cancelReservationTask);
                            break;
                        case SetEnergyLimitTask setEnergyLimitTask:
                            HandleSetEnergyLimit(setEnergyLimitTask);
                            break;
                        case SetTxLimitsTask setTxLimitTask:
                            HandleSetTxLimit(setTxLimitTask);
                            break;
                        case SetRequiredEnergyTask task:
                            HandleSetRequiredEnergy(task);
                            break;
                        case EnergyLimitReachedInternalEvent energyLimitReachedInternalEvent:
                            HandleEnergyLimitReached(energyLimitReachedInternalEvent, settings);
                            break;
                        case SessionTimeLimitReachedInternalEvent timeLimitReachedInternalEvent:
                            HandleSessionTimeLimitReached(timeLimitReachedInternalEvent, settings);
                            break;
                        case OvercurrentDetectedInternalEvent overcurrentDetectedInternalEvent:
                            HandleOvercurrentDetected(overcurrentDetectedInternalEvent, settings);
                            break;
                        case SomeAuthorizationAcceptedInternalEvent authorizationAcceptedEvent:
                            HandleAuthorizationAccepted(authorizationAcceptedEvent);
                            break;
                        case DecreasePowerInternalEvent decreaseChargingPowerEvent:
                            HandleDecreaseChargingPower(decreaseChargingPowerEvent);
                            break;
                        case ModbusCommunicationStateEvent _:
                            HandleSetCurrentDueToModbusCommChange();
                            break;
                        case FirmwareInstallationInternalEvent firmwareInstallationInternalEvent:
                            HandleFirmwareInstallationInternalEvent(firmwareInstallationInternalEvent);
                            break;
                    }

                    // The state is recomputed from the basic states after every event. The display
                    // and the status report fire only on an actual change, while connector
                    // availability is re-synchronised on every event.
                    var newState = _basicStates.ToEvseState();
                    if (newState != oldState)
                    {
                        _log.Info("EVSE #{0}: {1} -> {2}", EvseId, oldState, newState);
                        State = newState;
                        // If this throws for an unlisted state, the catch below logs it. State
                        // then keeps the new value, but the status report for this change is
                        // skipped.
                        ProposeForDisplay(newState, oldState);

                        string reason = GetStateDescription(newState);

                        ReportStatusChange(reason, settings);
                    }

                    // Runs after every event, even without a state change, so a connector that
                    // drifts out of line is corrected by the next event.
                    SynchroniseConnectorAvailability(newState);
                }
                catch (Exception e)
                {
                    // A failing event is logged and skipped. The remaining events in the batch are
                    // still processed.
                    _log.Error(e, "Could not process event {0}", JsonHelper.Serialize(evt));
                }
            }
        }

        /// <summary>
        /// Mao EVSE status to connector status. This is needed because when charger has just powered on, in some situations status reported 
        /// by the connector may get out of sync with status in the websocket. Forcing a connector operation state in such cases 
        /// makes the two match and allows the user / system to do something about it, for e.g. reservation / unavailability to take effect.
        /// </summary>
        /// <param name="desiredState"></param>
        private void SynchroniseConnectorAvailability(EvseState desiredState)
        {
            // Faulted connectors are left alone. Terminating connectors go back to available
            // unless the EVSE is unavailable or faulted. All other connectors are unlocked and
            // made unavailable when the EVSE is unavailable or faulted.
            foreach (IConnectorLogic connectorLogic in Connectors)
            {
                switch (connectorLogic.LastState.State)
                {
                    case ConnectorStateEnum.Faulted:
                        continue;

                    case ConnectorStateEnum.Terminating:
                        if (desiredState == EvseState.Unavailable || desiredState == EvseState.Faulted)
                        {
                            continue;
                        }

                        // Called on every pass while the connector stays Terminating and the EVSE
                        // is usable, so SetAvailable may be called many times.
                        connectorLogic.SetAvailable();
                        continue;

                    default:
                        if (desiredState == EvseState.Unavailable || desiredState == EvseState.Faulted)
                        {
                            // The connector is unlocked before it is disabled, so a cable is
                            // released when the EVSE goes unavailable or faulted.
                            connectorLogic.Unlock();
                            connectorLogic.SetUnavailable();
                        }

                        continue;
                }
            }
        }

        /// <summary>
        /// Only a credit card identification with a tag releases the payment hold. The event is not
        /// filtered by EVSE, so every EVSE receiving it runs this check.
        /// </summary>
        private void HandleAuthenticationCancelled(AuthenticationCancelledInternalEvent evt)
        {
            if (evt.UserIdentificationType == UserIdentificationType.Bank_CreditCard && evt.IdTag != null)
            {
                _threadCreator.QueueOnThreadPool("CancelPreauthorization", () => _paymentService.CancelPreauthorization(evt.IdTag.Value, false));
            }
        }

        private void HandleAuthorizedAndReadyToCharge(AuthorizedAndReadyToChargeInternalEvent intEvt)
        {
            // Authorisations for connectors of another EVSE are ignored.
            if (Connectors.All(c => c.ConnectorId != intEvt.Data.ConnectorId))
            {
                // this authorization isn't for us
                return;
            }

            // Without both a reservation id and a reservation connector, the reserved flag is
            // kept.
            if (!intEvt.Data.ChargingReservationId.HasValue || !intEvt.Data.ChargingReservationConnectorId.HasValue)
            {
                return;
            }

            // cancel reservation
            if (Connectors.Any(c => c.ConnectorId == intEvt.Data.ChargingReservationConnectorId))
            {
                // Only the in-memory flag is cleared here. The stored reservation record is not
                // changed.
                _basicStates.Reserved = false;
            }
        }

        /// <summary>
        /// Only the listed settings are forwarded to the connectors. Any other reloaded setting is
        /// ignored by the EVSE.
        /// </summary>
        private void HandleChargePointSettingsReload(ChargePointSettingsReloadInternalEvent chargePointSettingsReloadInternalEvent)
        {
            switch (chargePointSettingsReloadInternalEvent.ChangedSetting)
            {
                case ChangedSetting.CustomMaxCurrent:
                case ChangedSetting.CustomMaxCurrentSinglePhase:
                case ChangedSetting.UseDifferentLimitForSinglePhaseCharging:
                case ChangedSetting.Lighting:
                case ChangedSetting.Beeps:
                case ChangedSetting.ChargingLimits:
                    foreach (var connector in Connectors)
                    {
                        connector.ReloadSetting(chargePointSettingsReloadInternalEvent.ChangedSetting);
                    }

                    break;
            }
        }

        /// <summary>
        /// The same value is passed to every connector of this EVSE, whether or not it is charging.
        /// </summary>
        private void HandleDecreaseChargingPower(DecreasePowerInternalEvent ev)
        {
            foreach (var connectorLogic in Connectors)
            {
                connectorLogic.DecreaseMaxCurrent(ev.Value);
            }
        }

        private void HandleSetCurrentDueToModbusCommChange()
        {
            foreach (var connectorLogic in Connectors)
            {
                // The flag passed is true when no Modbus read request has been received.
                connectorLogic.SetCurrentDueToModbusComm(!_modbusServer.ReadRequestReceived);
            }
        }


        private void HandleChangeChargingModeAndDepartureTime(ChangeChargingModeTask task, ChargePointSettings settings)
        {
            // Tasks for another EVSE are left unanswered here, so that EVSE can finish them.
            if (task.Parameters.EvseId != EvseId)
            {
                return;
            }

            // A task naming a different backend transaction is rejected. A task without a backend
            // id applies to the current session.
            if (task.Parameters.BackendId.HasValue && task.Parameters.BackendId != _chargingSession.BackendId)
            {
                task.TaskFinished(false);
                return;
            }

            ChangeChargingModeAndDepartureTime(task.Parameters.ChargingMode, task.Parameters.DepartureTime, settings);

            // Reported as success even when neither the mode nor the departure time changed.
            task.TaskFinished(true);
        }

        /// <summary>
        /// Changes are detected field by field. For example, the same mode with a new departure
        /// time stores and announces only the departure time, while power management is still
        /// updated and the mode message is still sent.
        /// </summary>
        private void ChangeChargingModeAndDepartureTime(ChargingMode mode, DateTime? departureTime, ChargePointSettings settings)
        {
            _log.Debug("ChangeChargingModeAndDepartureTime (ChargingMode: {0}, departureTime: {1})", mode, departureTime);

            var wasModeChanged = false;
            if (_chargingSession.ChargingMode != mode)
            {
                _chargingSession.ChargingMode = mode;
                wasModeChanged = true;
            }



            var wasDepartureTimeChanged = false;
            // A null departure time keeps the current selection. Only a real change is stored,
            // shown and written to Modbus.
            if (departureTime != null && _chargingSession.SelectedDepartureTime != departureTime)
            {
                _chargingSession.SelectedDepartureTime = departureTime;
                wasDepartureTimeChanged = true;
            }

            if (wasDepartureTimeChanged)
            {
                DAL.Repositories.IChargingSessionRepository repository = DAL.Repositories.ChargingSessionRepositoryFactory.Create();
                // Value cannot fail here, because the departure time was set from a non-null
                // argument just above.
                repository.UpdateChargingSessionDepartureTime(_chargingSession.Id, _chargingSession.SelectedDepartureTime.Value);

                _guiInformant.EvseProposeForDisplay(GuiTrigger.NewDepartureTime, new EvseGuiTriggerData(EvseId));

                // The time is converted to local time and printed in the sortable format, for
                // example 2024-01-01T18:30:00.
                ReportEvent(EventTypeEnum.ChargingAuthorise, $"DepartureTime: {ToLocalTime(departureTime.Value):s}");

                lock (_modbusServer.InputLock)
                {
                    const uint connectorStateBaseRegister = 0;
                    const uint incrementPerPort = 100;

                    // EVSE 1 uses the departure time register as defined, any other EVSE the
                    // register plus 100, the same scheme as the state register.
                    var registerAddress = EvseId == EvseIds.Evse1Id ? InputRegister.ConnectorDepartureTime : (connectorStateBaseRegister + InputRegister.ConnectorDepartureTime + incrementPerPort);
                    _modbusServer.SetInput(registerAddress, departureTime.Value);

                }
            }

            if (wasModeChanged)
            {
                // Only the connector that carries the session is told, looked up by the session's
                // connector id.
                AlertConnectorLogicChargingModeChanged(_chargingSession.ConnectorId, mode);

                _guiInformant.EvseProposeForDisplay(GuiTrigger.ChargingModeChanged, new EvseGuiTriggerData(EvseId));
            }

            // Persistence and the power management update happen only on a change. The charging
            // mode message below is sent on every call.
            if (wasModeChanged || wasDepartureTimeChanged)
            {
                SavePersistentSessionState();
                ReportStatusToPowerManagement(settings);
            }

            SendChargingModeChanged(settings);
        }
        /// <summary>
        /// Only updates the session in memory. The new rate is not persisted or reported here.
        /// </summary>
        private void HandleChangeChargingRate(ChangeChargingRateTask task)
        {
            if (task.Parameters.EvseId != EvseId)
            {
                return;
            }

            if (task.Parameters.BackendId.HasValue && task.Parameters.BackendId != _chargingSession.BackendId)
            {
                task.TaskFinished(false);
                return;
            }

            _chargingSession.KmPerKWh = task.Parameters.KmPerKWh;

            task.TaskFinished(true);
        }

        /// <summary>
        /// Flags for other EVSEs are ignored. For example, with OverCurrent set, enabling
        /// MeterMalfunction leaves both flags set, and disabling OverCurrent afterwards leaves only
        /// MeterMalfunction.
        /// </summary>
        private void HandleEvseFault(EvseFaultInternalEvent e, ChargePointSettings settings)
        {
            if (e.EvseId != EvseId)
            {
                return;
            }

            if (e.Enable)
            {
                _basicStates.FaultFlags |= e.Flag;
            }
            else
            {
                _basicStates.FaultFlags &= ~e.Flag;
            }

            // Clearing a meter fault only clears the flag; no event is reported and no session is
            // touched.
            if (e.Flag == EvseFaultFlags.MeterMalfunction && e.Enable)
            {
                // Solid meters report an energy meter error. Every other meter type reports a MID
                // meter error.
                var eventTypeEnum = settings.Evses.GetEvseById(EvseId).Meter.MeterType == Settings.MeterType.Solid ? EventTypeEnum.EnergyMeterError : EventTypeEnum.MidMeterError;
                ReportEvent(eventTypeEnum, $"Connector {EvseId}");

                // A meter fault stops the running session, because energy can no longer be
                // measured.
                if (_chargingSession.IsActive)
                {
                    StopSessionAndCharging(ChargingSessionStopReason.EVSEMalfunction, settings);
                }
            }
        }

        /// <summary>
        /// The raw State is reported, not the plug-and-charge reporting state used elsewhere. Other
        /// trigger types are left unanswered by this EVSE.
        /// </summary>
        private void HandleTriggerMessageEvent(TriggerMessageTask triggerMessageInternalTask)
        {
            var evseState = State;

            switch (triggerMessageInternalTask.Message)
            {
                case MessageTrigger.MeterValues:
                    foreach (var connector in Connectors)
                    {
                        // Connector id 0 targets every connector, so the task can be finished once
                        // for each matching connector.
                        if (triggerMessageInternalTask.ConnectorId == 0 || triggerMessageInternalTask.ConnectorId == connector.ConnectorId)
                        {
                            if (_chargingSession.IsActive)
                            {
                                triggerMessageInternalTask.TaskFinished(TriggerMessageStatus.Accepted);
                                // Measurements are sent once for each matching connector, so
                                // connector id 0 on an EVSE with two connectors sends them twice.
                                _energyMeterService.SendMeasurements();
                            }
                            else
                            {
                                triggerMessageInternalTask.TaskFinished(TriggerMessageStatus.Rejected);
                            }
                        }
                    }

                    break;

                case MessageTrigger.StatusNotification:
                    foreach (var connector in Connectors)
                    {
                        if (triggerMessageInternalTask.ConnectorId == 0 || triggerMessageInternalTask.ConnectorId == connector.ConnectorId)
                        {
                            triggerMessageInternalTask.TaskFinished(TriggerMessageStatus.Accepted);

                            // The session id is cast to int for the diagnostic queue.
                            int? sessionId = _chargingSession.IsActive ? (int)_chargingSession.Id : (int?)null;

                            // The session id is attached to every matching connector, not only to
                            // the connector that carries the session.
                            _diagnosticEventQueue.EnqueueStatusChange(connector.ConnectorId, evseState.Name(), "TriggerMessage", sessionId);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Unknown connectors are left for the EVSE that owns them. A connector of this EVSE always
        /// gets an answer, except when an exception escapes to ProcessEvents.
        /// </summary>
        private void HandleUnlockConnectorTask(UnlockConnectorTask unlockConnectorTask, ChargePointSettings settings)
        {
            var connector = Connectors.FirstOrDefault(c => c.ConnectorId == unlockConnectorTask.ConnectorId);
            if (connector == null)
            {
                return;
            }

            // Permanent cables are never unlocked, and the session keeps running.
            if (connector.HasPermanentCable)
            {
                _log.Warn("UnlockConnector has been called on a connector with permanent cable. Returning NotSupported (will not stop charging).");
                unlockConnectorTask.TaskFinished(UnlockStatus.NotSupported);
                return;
            }

            // An unlock request stops an active session before the lock is released.
            if (_chargingSession.IsActive)
            {
                StopSessionAndCharging(ChargingSessionStopReason.UnlockCommand, settings);
            }


            // The locking settings are searched across all configured EVSEs by connector id, and
            // the first match is used.
            var lockingSettings = settings.Evses
                                         .SelectMany(e => e.Connectors, (e, c) => new { e, c })
                                         .Where(a => a.c.ConnectorId == unlockConnectorTask.ConnectorId)
                                         .Select(a => a.c.Locking)
                                         .FirstOrDefault();

            // Connectors without plug locking report Unlocked without touching hardware. When no
            // locking settings are found, the hardware unlock is still tried.
            if (lockingSettings != null && !lockingSettings.IsPlugLockingInstalled)
            {
                _log.Warn("UnlockConnector has been called on a connector without plug locking installed. Returning Unlocked.");
                unlockConnectorTask.TaskFinished(UnlockStatus.Unlocked);
                return;
            }

            // The hardware unlock result decides the answer: true gives Unlocked, false gives
            // UnlockFailed.
            unlockConnectorTask.TaskFinished(connector.Unlock() ? UnlockStatus.Unlocked : UnlockStatus.UnlockFailed);
        }

        private void HandleConnectorStatusForPowerMgmtTask(ConnectorStatusForPowerMgmtTask connectorStatusForPowerMgmtTask)
        {
            // Each EVSE appends its own connectors, so one task collects the status of the whole
            // charge point.
            connectorStatusForPowerMgmtTask.Result.AddRange(GetConnectorStatusData());
        }

        /// <summary>
        /// Uses the same optional backend id rule as the tasks. Whether a session is active is not
        /// checked.
        /// </summary>
        private void HandleChargingModeChanged(ChargingModeChangedInternalEvent chargingModeChangedEvent, ChargePointSettings settings)
        {
            if (chargingModeChangedEvent.EvseId == EvseId && (!chargingModeChangedEvent.BackendId.HasValue || chargingModeChangedEvent.BackendId == _chargingSession.BackendId))
            {
                ChangeChargingMode(chargingModeChangedEvent.Mode, settings);
            }
        }

        /// <summary>
        /// Unlike ChangeChargingModeAndDepartureTime, every call notifies, persists and sends the
        /// mode message even when nothing changed. It writes no Modbus register and does not report
        /// to power management.
        /// </summary>
        private void ChangeChargingMode(ChargingMode mode, ChargePointSettings settings)
        {
            _chargingSession.ChargingMode = mode;
            // Switching to scheduled mode without a chosen departure time adopts the proposed one,
            // so the schedule always has a target.
            if (mode == ChargingMode.Scheduled && _chargingSession.SelectedDepartureTime == null)
            {
                _chargingSession.SelectedDepartureTime = _chargingSession.ProposedDepartureTime;
            }

            AlertConnectorLogicChargingModeChanged(_chargingSession.ConnectorId, mode);

            _guiInformant.EvseProposeForDisplay(GuiTrigger.ChargingModeChanged, new EvseGuiTriggerData(EvseId));

            SavePersistentSessionState();
            SendChargingModeChanged(settings);
        }

        /// <summary>
        /// Does nothing when the connector is not on this EVSE.
        /// </summary>
        private void AlertConnectorLogicChargingModeChanged(int connectorId, ChargingMode chargingMode)
        {
            GetConnectorLogic(connectorId)?.ChargingModeChanged(chargingMode);
        }

        /// <summary>
        /// Making the EVSE operative is always accepted. Making it inoperative while a session runs
        /// on that connector, or while the EVSE is Preparing, sets the flag at once but answers
        /// Scheduled. In every other case the answer is Accepted.
        /// </summary>
        private void HandleChangeAvailability(ChangeAvailabilityTask changeAvailabilityTask)
        {
            try
            {
                int connectorId = changeAvailabilityTask.Parameters.ConnectorId;
                Common.ChargePointService.BE.AvailabilityType availabilityType = changeAvailabilityTask.Parameters.Type;

                // Connectors of another EVSE are ignored and the task is left unanswered.
                if (Connectors.FirstOrDefault(c => c.ConnectorId == connectorId) == null)
                {
                    return;
                }

                AvailabilityStatus availabilityStatus;

                if (availabilityType == Common.ChargePointService.BE.AvailabilityType.Operative)
                {
                    _basicStates.Inoperative = false;
                    availabilityStatus = AvailabilityStatus.Accepted;
                }
                else if ((_chargingSession.IsActive && _chargingSession.ConnectorId == connectorId) || State == EvseState.Preparing)
                {
                    _basicStates.Inoperative = true;
                    availabilityStatus = AvailabilityStatus.Scheduled;
                }
                else
                {
                    _basicStates.Inoperative = true;
                    availabilityStatus = AvailabilityStatus.Accepted;
                }

                // Saved before the task is answered. A save failure is only logged inside
                // SaveAvailabilityToPersistentState, so the task still finishes.
                SaveAvailabilityToPersistentState(availabilityType);

                changeAvailabilityTask.TaskFinished(new ChangeAvailabilityTaskResult(availabilityStatus));
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to change connector availability");
            }
        }

        /// <summary>
        /// InoperativeUntilRestart changes only the in-memory flag, so it is lost on a restart. The
        /// other types store the current flag under the persistent state lock.
        /// </summary>
        private void SaveAvailabilityToPersistentState(Common.ChargePointService.BE.AvailabilityType availabilityType)
        {
            try
            {
                // Only a change that is not InoperativeUntilRestart is written to the persistent state here.
                if (availabilityType != Common.ChargePointService.BE.AvailabilityType.InoperativeUntilRestart)
                {
                    lock (PersistentChargePointStateManager.Lock)
                    {
                        var chargePointState = PersistentChargePointStateManager.Get();
                        var evseState = chargePointState.Evses.FirstOrDefault(es => es.EvseId == EvseId);
                        if (evseState != null)
                        {
                            evseState.Inoperative = _basicStates.Inoperative;
                            _log.Debug("Saved Evse.IsInOperation: " + evseState.Inoperative);
                            PersistentChargePointStateManager.Save(chargePointState);
                        }
                        else
                        {
                            _log.Error("SaveAvailabilityToPersistentState: couldn't find EvseId={0} in persistent state", EvseId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not save availability={0} to persistent state", availabilityType);
            }
        }

        /// <summary>
        /// A null backend id on the session never matches a transaction id, so a session the
        /// backend has not confirmed cannot be stopped remotely.
        /// </summary>
        private void HandleRemoteStopTransaction(RemoteStopTransactionTask remoteStopTransactionTask, ChargePointSettings settings)
        {
            // Already finished tasks and tasks for another transaction are skipped, so the EVSE
            // that owns the transaction answers.
            if (remoteStopTransactionTask.Status == TaskInternalEventStatus.Finished || _chargingSession.BackendId != remoteStopTransactionTask.Parameters.TransactionId)
            {
                return;
            }

            // The result starts as Rejected. Every early return and every exception still reaches
            // the finally block with that result.
            var result = new RemoteStopTransactionResult(0, RemoteStartStopStatus.Rejected, "Internal error");
            Exception exception = null;
            try
            {
                if (!_chargingSession.IsActive)
                {
                    _log.Warn("RemoteStopTransaction requested for session {0}, which is already finished", remoteStopTransactionTask.Parameters.TransactionId);
                    result.ReasonForRejection = "Session is not active any more";
                    return;
                }

                // Throws if the session connector is not on this EVSE. The catch block then
                // reports the exception.
                IConnectorLogic connectorToTransferTo = GetConnectorLogicStrict(_chargingSession.ConnectorId);

                result.ConnectorId = connectorToTransferTo.ConnectorId;

                // The connector is stopped directly before the session is closed, so charging ends
                // even if closing the session fails.
                connectorToTransferTo.StopCharging();

                StopSessionAndCharging(ChargingSessionStopReason.Remote, settings);

                result.RemoteStartStopStatus = RemoteStartStopStatus.Accepted;
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to start remote transaction");
                exception = e;
            }
            finally
            {
                // The task gets the result and any exception exactly once, whichever path was
                // taken above.
                remoteStopTransactionTask.TaskFinished(result, exception);
            }
        }

        /// <summary>
        /// Only pending charging limit discovery is cancelled. Sessions and charging are left as
        /// they are.
        /// </summary>
        private void HandleChargePointStopping()
        {
            foreach (var connector in Connectors)
            {
                connector.CancelChargingLimitsDiscovery();
            }
        }

        /// <summary>
        /// Events for connectors of another EVSE are ignored before anything else, including the
        /// display wake-up.
        /// </summary>
        private void HandleConnectorStatusChanged(ConnectorInternalEvent connectorEvent, ChargePointSettings settings)
        {
            IConnectorLogic connector = GetConnectorLogic(connectorEvent.ConnectorId);
            if (connector == null)
            {
                return;
            }

            _guiInformant.WakeUpDisplay();

            // The EVSE takes the state of the connector that sent the event.
            _basicStates.ConnectorState = connectorEvent.Details.State;

            // Sub-events are handled in order. A StateChanged entry may start or stop a session,
            // so events reported after it carry a different session id than those before it.
            foreach (var evseEvent in connectorEvent.SubEvents)
            {
                switch (evseEvent)
                {
                    case ConnectorEventType.CableAccepted:
                        ReportEvent(EventTypeEnum.CableAccepted, "");
                        break;

                    case ConnectorEventType.PlugIn:
                        ReportEvent(EventTypeEnum.PlugIn, "");
                        break;

                    // A permanent cable is always present, so only a detachable cable reports that
                    // it was placed.
                    case ConnectorEventType.CableDetected:
                        if (!connector.HasPermanentCable)
                        {
                            ReportEvent(EventTypeEnum.PlugPlaced, "");
                        }
                        break;

                    // The event is reported before the disconnect handling, so it still carries
                    // the session id when a session is active.
                    case ConnectorEventType.Unplugged:
                        ReportEvent(EventTypeEnum.Unplugged, "");
                        HandleCableDisconnected(connector);
                        break;

                    case ConnectorEventType.WaitingForPlugging:
                        ReportEvent(EventTypeEnum.WaitingForPlugging, "");
                        break;

                    case ConnectorEventType.VehicleConnected:
                        ReportEvent(EventTypeEnum.VehicleConnected, "");
                        // Entering the vehicle connected state starts the discovery of the
                        // vehicle's charging limits.
                        HandleContactorOn(connector);
                        break;

                    case ConnectorEventType.PreviousLeakageNotSolved:
                        ReportEvent(EventTypeEnum.LeakageUCAC_4, $@"Leakage detected on AC. Connector id: {connectorEvent.ConnectorId}");
                        break;
                    case ConnectorEventType.CPShortCircuit:
                        ReportEvent(EventTypeEnum.EVSEErrorCb_fCP_SC, $@"CP voltage out of range. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.DiodeMalfunction:
                        ReportEvent(EventTypeEnum.DiodeFailtureSc_fCP_DF, $@"Diode in car malfunction. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.LineGroundingFault:
                        ReportEvent(EventTypeEnum.GroundingFailSc_fCP_GF, $@"CP line grounding fault. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.ContactorNotConnected:
                        ReportEvent(EventTypeEnum.ContactorCommEx_Sc_fCE, $@"Contactor didn't turn on. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.ContactorCommunicationFault:
                        ReportEvent(EventTypeEnum.CommunicationFault, $@"Contactor didn't turn on. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.PPError:
                        ReportEvent(EventTypeEnum.Sc_fPPGEx, $@"PP line out of range. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.PhaseLost:
                        ReportEvent(EventTypeEnum.EVSE_Err_LP, $@"Phase lost during charging. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.PreStartDopError:
                        ReportEvent(EventTypeEnum.ResidualCurrentDeviceFaultSc_fRCD, $@"Leakage device test failed. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.PreStartDopIsOk:
                        ReportEvent(EventTypeEnum.LeakageTestSuccessful, $@"DC leakage test succeeded. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.OverCurrentDrop:
                        ReportEvent(EventTypeEnum.Erroroverres, $@"Overcurrent protection tripped. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.DopErrorChargingInterrupt:
                        ReportEvent(EventTypeEnum.LeakageUCAC_4, $@"Leakage detected on DC. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.DopError:
                        ReportEvent(EventTypeEnum.RCDResidualCurrentDevice, $@"Leakage detection error. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.WieldingContactors:
                        // The residual current device is tripped before the welding event is
                        // reported, to cut power from the welded contactor.
                        connector.TripRCD();
                        ReportEvent(EventTypeEnum.Feed_fal_SK, $@"Contactor welding. Connector id: {connectorEvent.ConnectorId}");
                        break;

                    case ConnectorEventType.StateChanged:
                        HandleConnectorStateChanged(connectorEvent, connector, settings);
                        break;
                }
            }
        }

        /// <summary>
        /// Decides from the connector state whether to start a session, stop the running one with a
        /// matching reason, or leave it. The connector's state register on Modbus is updated
        /// afterwards in every case.
        /// </summary>
        private void HandleConnectorStateChanged(ConnectorInternalEvent connectorEvent, IConnectorLogic connector, ChargePointSettings settings)
        {
            var connectorStatus = connectorEvent.Details.State;

            _log.Debug("HandleConnectorStatusChanged: {0}", connectorStatus);

            // The connector fault flag is cleared on every state change and set again only for
            // Faulted.
            _basicStates.FaultFlags &= ~EvseFaultFlags.ConnectorMalfunction;

            switch (connectorStatus)
            {
                // Returning to Available also clears an earlier overcurrent fault.
                case ConnectorStateEnum.Available:
                    // reset overcurrent fault state
                    _basicStates.FaultFlags &= ~EvseFaultFlags.OverCurrent;
                    if (_chargingSession.IsActive)
                    {
                        StopSessionAndCharging(ChargingSessionStopReason.EVDisconnected, settings);
                    }

                    break;

                case ConnectorStateEnum.Terminating:
                    if (_chargingSession.IsActive)
                    {
                        StopSessionAndCharging(ChargingSessionStopReason.Remote, settings);
                    }

                    break;

                case ConnectorStateEnum.Faulted:
                    _basicStates.FaultFlags |= EvseFaultFlags.ConnectorMalfunction;
                    if (_chargingSession.IsActive)
                    {
                        StopSessionAndCharging(ChargingSessionStopReason.EVSEMalfunction, settings);
                    }

                    break;

                case ConnectorStateEnum.Occupied:
                case ConnectorStateEnum.Charging:
                case ConnectorStateEnum.Finishing:
                case ConnectorStateEnum.Preparing:
                case ConnectorStateEnum.SuspendedEV:
                    // session already ongoing -> do nothing
                    if (!_chargingSession.IsActive)
                    {
                        // session not ongoing -> needs to be restored or started

                        var departureTime = DateTime.UtcNow + settings.Session.DefaultDepartureOffset;
                        // The default departure time is the configured offset from now, aligned to
                        // a 30-minute step by AlignedUp.
                        departureTime = departureTime.AlignedUp(TimeSpan.FromMinutes(30));

                        // A waiting authorisation token is taken first. Otherwise a
                        // plug-and-charge token with the configured tag is used.
                        SessionToken sessionToken = _sessionTokenShell.Take();

                        // Without one, only plug and charge starts a session, and not from the end of a stopped charge.
                        if (sessionToken == null && (settings.Authorization.Type != AuthorizationType.PlugAndCharge || connectorStatus == ConnectorStateEnum.Finishing))
                        {
                            break;
                        }

                        // Reached only in plug-and-charge mode with a state other than Finishing,
                        // because the check above has already handled every other case without a
                        // token.
                        if (sessionToken == null)
                        {
                            sessionToken = new SessionToken {
                                IdTag = new IdTag(settings.Authorization.PlugAndChargeIDTag),
                                ProposedDepartureTime = departureTime
                            };
                        }

                        // The session must exist before charging starts, because StartCharging
                        // reads the session fields.
                        StartSession(sessionToken, connector.ConnectorId, settings);

                        // Charging starts only when this state change created the session. A state
                        // change during a running session leaves it alone.
                        StartCharging(settings);
                    }

                    break;

                case ConnectorStateEnum.SuspendedEVSE:
                    // terminating charging session, if this happens during an active charging session (should be the case in PnC mode).
                    if (_chargingSession.IsActive)
                    {
                        //Normal termination of the Charging session, by disconnecting EVand without EVSE fault.
                        StopSessionAndCharging(ChargingSessionStopReason.Local, settings);
                    }

                    break;
            }

            lock (_modbusServer.InputLock)
            {
                const uint connectorStateBaseRegister = 0;
                const uint incrementPerPort = 100;

                // Same addressing as at start-up. The connector's own last state is written, not
                // the EVSE state.
                var registerAddress = EvseId == EvseIds.Evse1Id ? InputRegister.ConnectorState : (connectorStateBaseRegister + InputRegister.ConnectorState + incrementPerPort);
                _modbusServer.SetInput(registerAddress, (ushort)connector.LastState.State);
            }
        }

        /// <summary>
        /// The connector is looked up again by id. For a connector passed from
        /// HandleConnectorStatusChanged this finds the same object.
        /// </summary>
        private void HandleContactorOn(IConnectorLogic connector)
        {
            var connectorLogic = GetConnectorLogic(connector.ConnectorId);
            connectorLogic?.StartChargingLimitsDiscovery();
        }

        private void HandleCableDisconnected(IConnectorLogic connector)
        {
            // Unplugging clears the overcurrent fault even when the connector is not found.
            _basicStates.FaultFlags &= ~EvseFaultFlags.OverCurrent;

            var connectorLogic = GetConnectorLogic(connector.ConnectorId);
            if (connectorLogic == null)
            {
                return;
            }

            connectorLogic.CancelChargingLimitsDiscovery();

            // The disconnect time is recorded only once per session. Later unplug events keep the
            // first time.
            if (_chargingSession.DisconnectTime.HasValue)
            {
                return;
            }

            DateTime disconnectTime = DateTime.UtcNow;

            // The in-memory session and the database record get the same time, so the two stay in
            // line. An inactive default session is updated with its own id as well.
            var repository = DAL.Repositories.ChargingSessionRepositoryFactory.Create();
            _chargingSession.DisconnectTime = disconnectTime;
            repository.UpdateChargingSessionDisconnectedTime(_chargingSession.Id, disconnectTime);
        }

        private void HandleDepartureTimeChanged(DepartureTimeChangedInternalEvent evt, ChargePointSettings settings)
        {
            // EVSE id 0 addresses every EVSE, and a missing backend id matches any session.
            if ((evt.EvseId == 0 || evt.EvseId == EvseId) && (evt.BackendId == null || evt.BackendId == _chargingSession.BackendId))
            {
                ChangeDepartureTime(evt.DepartureTime, evt.IsProposed, settings);
            }
        }

        /// <summary>
        /// Times that are not marked as UTC are treated as UTC before conversion, so local or
        /// unspecified kinds are not shifted twice.
        /// </summary>
        private static DateTime ToLocalTime(DateTime time)
        {
            TimeZoneInfo tzi = TimeZoneInfoFactory.Create();

            if (time.Kind != DateTimeKind.Utc)
            {
                time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
            }

            return TimeZoneInfo.ConvertTimeFromUtc(time, tzi);
        }

        /// <summary>
        /// Unlike ChangeChargingModeAndDepartureTime, the time is stored and announced without
        /// comparing it to the current one. A proposed time is also stored as the selected
        /// departure time; isProposed only picks the event type.
        /// </summary>
        private void ChangeDepartureTime(DateTime departureTime, bool isProposed, ChargePointSettings settings)
        {
            _chargingSession.SelectedDepartureTime = departureTime;

            _log.Debug("Departure time was set to " + _chargingSession.SelectedDepartureTime);

            DAL.Repositories.IChargingSessionRepository repository = DAL.Repositories.ChargingSessionRepositoryFactory.Create();
            repository.UpdateChargingSessionDepartureTime(_chargingSession.Id, _chargingSession.SelectedDepartureTime.Value);

            _guiInformant.EvseProposeForDisplay(GuiTrigger.NewDepartureTime, new EvseGuiTriggerData(EvseId));

            ReportEvent(isProposed ? EventTypeEnum.ProposedDepartureTime : EventTypeEnum.ChargingAuthorise, $"DepartureTime: {ToLocalTime(departureTime):s}");

            lock (_modbusServer.InputLock)
            {
                const uint connectorStateBaseRegister = 0;
                const uint incrementPerPort = 100;

                var registerAddress = EvseId == EvseIds.Evse1Id ? InputRegister.ConnectorDepartureTime : (connectorStateBaseRegister + InputRegister.ConnectorDepartureTime + incrementPerPort);
                _modbusServer.SetInput(registerAddress, departureTime);
            }

            SavePersistentSessionState();
            // Persisted first, so the reports that follow describe a state that would also survive
            // a restart.
            ReportStatusToPowerManagement(settings);
            SendChargingModeChanged(settings);
        }

        /// <summary>
        /// Nothing is collected when power management is disabled, so the meter is not read in that
        /// case.
        /// </summary>
        private void ReportStatusToPowerManagement(ChargePointSettings settings)
        {
            if (!settings.PowerManagement.IsEnabled())
            {
                return;
            }

            // The status is taken on the calling thread. The background task only sends it.
            ConnectorStatusData[] connectorStatus = GetConnectorStatusData();

            // The send is not awaited, so failures do not reach the event thread.
            _ = Task.Factory.StartNew(() =>
            {
                _powerManagementService.ReportStatusToMaster(connectorStatus);
            });
        }

        /// <summary>
        /// Runs on each tick of the report timer. GetConnectorShortStatusData may return an empty
        /// array, which is still passed to the background send.
        /// </summary>
        private void ReportShortStatusToPowerManagement(ChargePointSettings settings)
        {
            if (!settings.PowerManagement.IsEnabled())
            {
                return;
            }

            ConnectorShortStatusData[] connectorShortStatus = GetConnectorShortStatusData();

            _ = Task.Factory.StartNew(() =>
            {
                _powerManagementService.ReportStatusToMaster(connectorShortStatus);
            });
        }

        /// <summary>
        /// Builds one entry per connector in list order. Connectors without the active session
        /// carry only their id and mapped status; the session connector also gets meter readings,
        /// limits, user preferences and the setpoint.
        /// </summary>
        private ConnectorStatusData[] GetConnectorStatusData()
        {
            float maxCurrent = _energyMeterService.GetMaxSessionCurrent();

            ConnectorStatusData[] connectorStatusData = new ConnectorStatusData[Connectors.Count];
            int i = 0;
            foreach (var connector in Connectors)
            {
                var cdata = new ConnectorStatusData {
                    ConnectorId = connector.ConnectorId,
                    // The power management service reads Active, Preparing and Suspended.
                    Status = connector.LastState.State switch
                    {
                        ConnectorStateEnum.Charging => ConnectorStateEnum.Active,
                        ConnectorStateEnum.WaitingForCarToStart or ConnectorStateEnum.ChargingPausedByEvse => ConnectorStateEnum.Preparing,
                        ConnectorStateEnum.ChargingPausedByEv => ConnectorStateEnum.Suspended,
                        var state => state
                    },
                };

                if (_chargingSession.IsActive && _chargingSession.ConnectorId == connector.ConnectorId)
                {
                    var startMeterValue = _energyMeterService.GetStartMeterValue();

                    // Item1 of each meter result is used. The other item of each returned tuple is
                    // ignored here.
                    Phase3N current = EnergyMeter.GetCurrent().Item1;
                    Phase3Total activePower = EnergyMeter.GetActivePower().Item1;
                    var meterValue = EnergyMeter.GetMeterValue().Item1;

                    cdata.Current = new Phase3(current);
                    cdata.Power = activePower;
                    // Each phase and the total are the meter difference since session start
                    // divided by 1,000,000. For example, a total of 1,500,000 at start and
                    // 4,000,000 now gives 2.5.
                    cdata.Consumption = new Phase3Total((float)(meterValue.L1 - startMeterValue.L1) / 1000000.0f, (float)(meterValue.L2 - startMeterValue.L2) / 1000000.0f, (float)(meterValue.L3 - startMeterValue.L3) / 1000000.0f, (float)(meterValue.Total - startMeterValue.Total) / 1000000.0f);

                    // These become the baseline for the short status reports, so a full report
                    // resets the change detection that GetConnectorShortStatusData uses.
                    _lastCurrent = cdata.Current;
                    _lastPower = cdata.Power;
                    _lastConsumption = cdata.Consumption;

                    cdata.CurrentSession = new Zenvibex.Charging.Common.PowerManagement.BE.Pmc.ChargingSession {
                        ConsumedEnergy = cdata.Consumption.Total,
                        IsVehicleResponsive = connector.ChargingLimits.IsVehicleResponsive || _energyMeterService.IsVehicleResponsive,
                        IsVehicleMaxCurrentKnown = connector.ChargingLimits.IsVehicleMaxCurrentFixed,
                        VehicleMinCurrentA = connector.ChargingLimits.VehicleMinCurrentA,
                        VehicleMaxCurrentA = Math.Max(connector.ChargingLimits.VehicleMinCurrentA, maxCurrent),
                        PhaseUsedByVehicle = connector.ChargingLimits.PhaseUsedByVehicle,
                        StartTime = _chargingSession.StartTimeUtc
                    };

                    cdata.ChargingUserPreferences = new ChargingUserPreferences {
                        ChargingMode = _chargingSession.ChargingMode,
                        PlannedDepartureTime = _chargingSession.SelectedDepartureTime ?? _chargingSession.ProposedDepartureTime,
                        PlannedEnergyConsumption = _chargingSession.PlannedEnergyConsumption
                    };

                    // The setpoint is read from the shared snapshot, not from the connector logic
                    // directly.
                    EvseInfo evseInfo = EventThreadStateSnapshotProvider.Get().GetEvseInfo(EvseId);
                    cdata.CurrentSetpoint = evseInfo.ChargingData.TargetCurrentOnConnector;
                }

                connectorStatusData[i++] = cdata;


                _log.Verbose("Created ConnectorStatusData: {0}", JsonHelper.Serialize(cdata));
            }

            return connectorStatusData;
        }

        /// <summary>
        /// The meter is read once before the loop, even when no session is active and nothing will
        /// be reported.
        /// </summary>
        private ConnectorShortStatusData[] GetConnectorShortStatusData()
        {
            Phase3N current = EnergyMeter.GetCurrent().Item1;
            Phase3Total activePower = EnergyMeter.GetActivePower().Item1;
            var meterValue = EnergyMeter.GetMeterValue().Item1;

            var csdList = new List<ConnectorShortStatusData>();

            foreach (var connector in Connectors)
            {
                if (_chargingSession.IsActive && _chargingSession.ConnectorId == connector.ConnectorId)
                {
                    var currentValue = new Phase3(current);
                    var powerValue = activePower;
                    // Consumption is the meter difference since session start divided by
                    // 1,000,000. For example, a difference of 25,000 gives 0.025, which is enough
                    // on its own to pass the 0.02 consumption margin.
                    var consumptionValue = meterValue.Diff(_chargingSession.MeterValueAtStart) / 1000000.0f;

                    // The local target is taken from the shared snapshot and truncated to int when
                    // stored. For example, 15.7 becomes 15.
                    double ltV = EventThreadStateSnapshotProvider.Get().GetEvseInfo(EvseId).ChargingData.TargetCurrentOnConnector;

                    // Only report when a value has moved by more than its margin since the last
                    // report. Current and power use 0.2 and consumption uses 0.02, compared per
                    // phase and total through Max() of the absolute differences. For example, a
                    // current moving from 10.0 to 10.3 on one phase (0.3 > 0.2) triggers a report.
                    // A change of 0.15 on every phase, with power and consumption steady, does
                    // not.
                    if ((((currentValue - _lastCurrent).Abs()).Max() > CurrentReportMargin) ||
                        (((powerValue - _lastPower).Abs()).Max() > PowerReportMargin) ||
                        (((consumptionValue - _lastConsumption).Abs()).Max() > ConsumptionReportMargin))
                    {
                        // The baseline moves only when a report is produced, so small drifts add
                        // up until they cross a margin instead of being lost.
                        _lastCurrent = currentValue;
                        _lastPower = powerValue;
                        _lastConsumption = consumptionValue;

                        var csd = new ConnectorShortStatusData {
                            ConnectorId = connector.ConnectorId,
                            Current = currentValue,
                            Power = powerValue,
                            Consumption = consumptionValue,
                            LocalTarget = (int)ltV
                        };

                        csdList.Add(csd);
                        _log.Verbose("Created ConnectorShortStatusData: {0}", JsonHelper.Serialize(csd));
                    }
                }
            }

            // The array holds at most the one connector with the active session, and is empty when
            // nothing moved past its margin.
            return csdList.ToArray();
        }

        /// <summary>
        /// Only the EVSE id is matched; the event carries its own stop reason.
        /// </summary>
        private void HandleStopCharging(StopChargingInternalEvent stopChargingEvent, ChargePointSettings settings)
        {
            if (_chargingSession.IsActive && stopChargingEvent.EvseId == EvseId)
            {
                ReportEvent(EventTypeEnum.TransactionStopped, _chargingSession.Id.ToString());
                StopSessionAndCharging(stopChargingEvent.Reason, settings);
            }
        }

        /// <summary>
        /// Stop tasks for another connector, or arriving while no session is active, are left
        /// unanswered here.
        /// </summary>
        private void HandleStopChargingTask(StopChargingTask stopChargingTask, ChargePointSettings settings)
        {
            if (!_chargingSession.IsActive || _chargingSession.ConnectorId != stopChargingTask.ConnectorId)
            {
                return;
            }

            // A task without a session id stops whichever session runs on the connector.
            if (!stopChargingTask.ChargingSessionId.HasValue || stopChargingTask.ChargingSessionId.Value == _chargingSession.Id)
            {
                ReportEvent(EventTypeEnum.TransactionStopped, _chargingSession.Id.ToString());
                StopSessionAndCharging(stopChargingTask.Reason, settings);
                stopChargingTask.TaskFinished(true);
            }
            else
            {
                stopChargingTask.TaskFinished(false);
            }
        }

        private void HandleTransactionStartedResponseEvent(TransactionStartedResponseInternalEvent transactionEvent, ChargePointSettings settings)
        {
            // The cast throws for any other response type. ProcessEvents then logs and skips the
            // event.
            var response = (TransactionStartedResponse)transactionEvent.Response;

            // A response for another session, from this or another EVSE, is ignored.
            if (_chargingSession.Id != transactionEvent.ChargingSessionId)
            {
                return;
            }

            // update backend transaction also if the session has already been terminated due to the cable being unplugged
            // (to be able to correctly report stop transaction after a reconnect later)
            if (settings.Authorization.Type == AuthorizationType.Rfid
                || response.IdTagInfo.Status == AuthorizationStatus.Accepted)
            {
                _chargingSessionRepository.UpdateChargingSessionBackendTransaction(transactionEvent.ChargingSessionId, response.BackendTransactionId);
            }

            if (!_chargingSession.IsActive)
            {
                return;
            }

            // The backend id is adopted in RFID mode or when accepted. A rejection stops the
            // session, except in plug-and-charge mode.
            if (settings.Authorization.Type == AuthorizationType.Rfid || response.IdTagInfo.Status == AuthorizationStatus.Accepted)
            {
                _chargingSession.BackendId = response.BackendTransactionId;
                _energyMeterService.SetBackendTransactionId(response.BackendTransactionId);
                SavePersistentSessionState();
            }
            else if (settings.Authorization.Type != AuthorizationType.PlugAndCharge)
            {
                _guiInformant.EvseProposeForDisplay(GuiTrigger.Stopped, new EvseGuiTriggerData(EvseId));

                ReportEvent(EventTypeEnum.AuthorisationResultFromBackend, $"Reason: {response.IdTagInfo.Status}");

                StopSessionAndCharging(ChargingSessionStopReason.DeAuthorized, settings);
            }
        }

        private void HandleTimerRangEvent(TimerRingInternalEvent timerRingEvent, ChargePointSettings settings)
        {
            // An unset id is null and never equals a ringing timer id, so each branch only fires
            // for its own timer.
            if (timerRingEvent.TimerId == _disconnectTimerId)
            {
                if (State == EvseState.Charging || State == EvseState.Finishing)
                {
                    ReportEvent(EventTypeEnum.VehicleCableNotDisconnected, $"User didn't disconnect vehicle within {settings.Authorization.CableDisconnectTimeout} minutes after charging has ended.");
                }
            }
            else if (timerRingEvent.TimerId == _sessionRestoreTimerId)
            {
                // The restored session is closed only if the car is not ready when the timer
                // rings.
                if (_chargingSession.IsActive && !GetConnectorLogic(_chargingSession.ConnectorId).LastState.CarReady)
                {
                    // connector has been unplugged -> close restored session
                    StopSessionAndCharging(ChargingSessionStopReason.PowerLoss, settings);
                }
            }
            else if (timerRingEvent.TimerId == _reportToMasterTimerId)
            {
                // stop reporting when any nonstandard charging mode ends
                if (_chargingSession.IsActive)
                {
                    ReportShortStatusToPowerManagement(settings);
                }
                else
                {
                    _timerService.RemoveTimer(timerRingEvent.TimerId);
                    _reportToMasterTimerId = null;
                }
            }
            else if (timerRingEvent.TimerId == _currentFormPowerAdjustmentTimerId)
            {
                if (_chargingSession.IsActive)
                {
                    // Runs on every tick of the periodic timer while a session is active; without
                    // a session the tick does nothing and the timer stays.
                    GetConnectorLogic(_chargingSession.ConnectorId).AdjustCurrentFromPower();
                }
            }
        }

        /// <summary>
        /// Once the vehicle limits are known, a full status report gives power management the new
        /// limits without waiting for a state change.
        /// </summary>
        private void HandleChargingLimitsDiscoveredEvent(ChargingLimitsDiscoveredInternalEvent chargingLimitsInternalEvent, ChargePointSettings settings)
        {
            if (_chargingSession.IsActive && _chargingSession.ConnectorId == chargingLimitsInternalEvent.ConnectorId)
            {
                ReportStatusToPowerManagement(settings);
            }
        }

        private void HandleConnectorMaxOutputEvent(ConnectorMaxOutputInternalEvent connectorMaxOutputEvent)
        {
            if (Connectors.All(c => c.ConnectorId != connectorMaxOutputEvent.ConnectorId))
            {
                return;
            }

            IConnectorLogic connector = GetConnectorLogic(connectorMaxOutputEvent.ConnectorId);
            if (connector != null)
            {
                // The setpoint is forwarded before the timer is handled, so the connector already
                // has the new target when the first adjustment runs.
                connector.ConnectorMaxOutputReceived(connectorMaxOutputEvent);

                // A watt setpoint starts a single periodic adjustment of the current every minute.
                // An ampere setpoint stops it.
                if (connectorMaxOutputEvent.Setpoint.Unit == ChargingRateUnitType.Watts && _currentFormPowerAdjustmentTimerId == null)
                {
                    _currentFormPowerAdjustmentTimerId = _timerService.AddTimer(new TimerSpecification
                    {
                        Type = TimerType.CurrentFromPowerAdjustment,
                        Description = $"Periodic adjustment of connector output current based on target power",
                        DueTime = CurrentFromPowerAdjustmentPeriod,
                        Period = CurrentFromPowerAdjustmentPeriod,
                        RemoveTimerAfterRing = false
                    });
                }
                else if (connectorMaxOutputEvent.Setpoint.Unit == ChargingRateUnitType.Amperes && _currentFormPowerAdjustmentTimerId != null)
                {
                    _timerService.RemoveTimer(_currentFormPowerAdjustmentTimerId.Value);
                    _currentFormPowerAdjustmentTimerId = null;
                }
            }
        }

        /// <summary>
        /// The cast drops any fractional part. For example, a MaxCurrent of 15.8 is passed as 15.
        /// </summary>
        private void HandleMeasureMaxCurrent(MeasureMaxCurrentInternalEvent measureMaxCurrentInternalEvent)
        {
            var connector = GetConnectorLogic(measureMaxCurrentInternalEvent.ConnectorId);
            connector?.MeasureMaxCurrent((int)measureMaxCurrentInternalEvent.MaxCurrent);
        }

        /// <summary>
        /// Forwarded only to the connector that carries the active session.
        /// </summary>
        private void HandleCurrentDetected()
        {
            if (_chargingSession.IsActive)
            {
                GetConnectorLogic(_chargingSession.ConnectorId).CurrentDetected();
            }
        }

        /// <summary>
        /// Connectors of other EVSEs are left unanswered. The reservation manager decides from the
        /// connector's last state and also receives the task scheduler service.
        /// </summary>
        private void HandleReserveNowTask(ReserveNowTask reserveNowTask)
        {
            var connector = Connectors.FirstOrDefault(c => c.ConnectorId == reserveNowTask.ConnectorId);
            if (connector == null)
            {
                return;
            }

            ReservationStatus status = _reservationManager.TryReserve(connector.LastState, reserveNowTask.BackendReservationId, reserveNowTask.IdTag, reserveNowTask.ParentIdTag, reserveNowTask.Expiry, Services.TaskSchedulerServiceProvider.GetService());

            if (status == ReservationStatus.Accepted)
            {
                _basicStates.Reserved = true;
                // State is updated immediately, so later events in the same batch already see the
                // reservation.
                State = _basicStates.ToEvseState();

                ReportEvent(EventTypeEnum.ReserveNowStart, "ReservationId: " + reserveNowTask.BackendReservationId);
            }

            reserveNowTask.TaskFinished(status);
        }

        /// <summary>
        /// Tasks for other EVSEs are left unanswered. Only an expiry is reported as an event; other
        /// cancellations are silent.
        /// </summary>
        private void HandleCancelReservationTask(CancelReservationTask cancelReservationTask)
        {
            if (Connectors.Any(c => c.ConnectorId == cancelReservationTask.ConnectorId))
            {
                _basicStates.Reserved = false;
                State = _basicStates.ToEvseState();

                if (cancelReservationTask.DueToExpiration)
                {
                    ReportEvent(EventTypeEnum.ReserveNowStopLocally, "Due to time expired. ReservationId: " + cancelReservationTask.BackendReservationId);
                }

                cancelReservationTask.TaskFinished(true);
            }
        }

        /// <summary>
        /// The limit is passed to the meter service in kWh. For example, 7500 Wh becomes 7.5.
        /// </summary>
        private void HandleSetEnergyLimit(SetEnergyLimitTask setEnergyLimitTask)
        {
            // Tasks for another connector get no answer here. A task for this connector with no
            // matching active transaction is rejected.
            if (setEnergyLimitTask.ConnectorId == _chargingSession.ConnectorId)
            {
                if (_chargingSession.IsActive && setEnergyLimitTask.BackendTransactionId == _chargingSession.BackendId)
                {
                    _chargingSession.EnergyLimitWh = setEnergyLimitTask.EnergyLimitWh;
                    _energyMeterService.SetEnergyLimitKWh(setEnergyLimitTask.EnergyLimitWh / 1000f);
                    SavePersistentSessionState();
                    setEnergyLimitTask.TaskFinished(true);
                }
                else
                {
                    setEnergyLimitTask.TaskFinished(false);
                }
            }
        }

        /// <summary>
        /// Unlike HandleSetEnergyLimit, this also replaces the planned energy consumption with the
        /// limit.
        /// </summary>
        private void HandleSetRequiredEnergy(SetRequiredEnergyTask task)
        {
            if (task.ConnectorId != _chargingSession.ConnectorId)
            {
                return;
            }

            // A task without a backend id applies to any active session on the connector.
            if (_chargingSession.IsActive && (!task.BackendTransactionId.HasValue || task.BackendTransactionId == _chargingSession.BackendId))
            {
                _chargingSession.EnergyLimitWh = task.EnergyLimitWh;
                // The planned consumption follows the new limit in kWh. For example, 20000 Wh
                // gives 20.
                _chargingSession.PlannedEnergyConsumption = task.EnergyLimitWh / 1000f;
                _energyMeterService.SetEnergyLimitKWh((float)_chargingSession.PlannedEnergyConsumption);
                SavePersistentSessionState();
                task.TaskFinished(true);
            }
            else
            {
                task.TaskFinished(false);
            }
        }

        /// <summary>
        /// No connector check is made here; a matching backend transaction id on the active session
        /// is enough.
        /// </summary>
        private void HandleSetTxLimit(SetTxLimitsTask setTxLimitTask)
        {
            if (_chargingSession.IsActive && setTxLimitTask.BackendTransactionId == _chargingSession.BackendId)
            {
                _chargingSession.EnergyLimitWh = setTxLimitTask.EnergyLimitWh;
                // The energy limit, the planned consumption and the duration are replaced
                // together. The change is persisted only after the meter service has been told.
                _chargingSession.PlannedEnergyConsumption = setTxLimitTask.EnergyLimitWh / 1000f;
                _chargingSession.DurationLimit = setTxLimitTask.DurationLimit;
                _energyMeterService.SetEnergyLimitKWh(setTxLimitTask.EnergyLimitWh / 1000f);
                _energyMeterService.SetDurationLimit(setTxLimitTask.DurationLimit);
                SavePersistentSessionState();
                setTxLimitTask.TaskFinished(true);
            }
            else
            {
                setTxLimitTask.TaskFinished(false);
            }
        }

        /// <summary>
        /// The meter service raises this once the session's energy limit is used up; other
        /// connectors' events are ignored.
        /// </summary>
        private void HandleEnergyLimitReached(EnergyLimitReachedInternalEvent energyLimitReachedInternalEvent, ChargePointSettings settings)
        {
            if (_chargingSession.IsActive && _chargingSession.ConnectorId == energyLimitReachedInternalEvent.ConnectorId)
            {
                StopSessionAndCharging(ChargingSessionStopReason.EnergyLimitReached, settings);
            }
        }

        private void HandleSessionTimeLimitReached(SessionTimeLimitReachedInternalEvent timeLimitReachedInternalEvent, ChargePointSettings settings)
        {
            if (_chargingSession.IsActive && _chargingSession.ConnectorId == timeLimitReachedInternalEvent.ConnectorId)
            {
                StopSessionAndCharging(ChargingSessionStopReason.DurationLimitReached, settings);
            }
        }


        /// <summary>
        /// The OverCurrent flag set here stays until the connector returns to Available or the
        /// cable is unplugged.
        /// </summary>
        private void HandleOvercurrentDetected(OvercurrentDetectedInternalEvent overcurrentDetectedInternalEvent, ChargePointSettings settings)
        {
            if (_chargingSession.IsActive && _chargingSession.ConnectorId == overcurrentDetectedInternalEvent.ConnectorId)
            {
                _basicStates.FaultFlags |= EvseFaultFlags.OverCurrent;
                ReportEvent(EventTypeEnum.OvercurrentProtectionOvercurrentDetected, overcurrentDetectedInternalEvent.Description);
                StopSessionAndCharging(ChargingSessionStopReason.OvercurrentProtection, settings);
            }
        }

        /// <summary>
        /// Idle EVSEs only mark the free flag. An EVSE with a session checks whether the accepted
        /// identification belongs to that session.
        /// </summary>
        private void HandleAuthorizationAccepted(SomeAuthorizationAcceptedInternalEvent e)
        {
            if (!_chargingSession.IsActive)
            {
                // Any idle EVSE marks the event, so the caller can tell that a free EVSE exists.
                e.HasFreeEvse = true;
                return;
            }

            // Only the first EVSE that matches claims the identification. A matching parent tag
            // counts as a match.
            if (e.UsedOnEvseId == null && (e.Data.IdTag == _chargingSession.IdTag || (e.Data.ParentIdTag != null && e.Data.ParentIdTag == _chargingSession.ParentIdTag)))
            {
                e.UsedOnEvseId = EvseId;

                _diagnosticEventQueue.EnqueueOtherEvent(
                    EventTypeEnum.IdentificationAccepted,
                    $"TagID: {e.Data.IdTag}"
                );
            }
        }

        /// <summary>
        /// The flag takes part in the state computation after the event, like the other basic
        /// states.
        /// </summary>
        private void HandleFirmwareInstallationInternalEvent(FirmwareInstallationInternalEvent e)
        {
            _basicStates.FirmwareInstalling = e.IsInstalling;
        }

        #endregion

        #region Helperss

        /// <summary>
        /// Used where a missing connector must abort the operation, as in the remote stop.
        /// </summary>
        private IConnectorLogic GetConnectorLogicStrict(int connectorId)
        {
            var connectorLogic = Connectors.FirstOrDefault(c => c.ConnectorId == connectorId);
            if (connectorLogic == null)
            {
                // Unlike GetConnectorLogic, this fails loudly instead of returning null.
                throw new ApplicationException($"Connector {connectorId} doesn't exist on EVSE {EvseId}");
            }

            return connectorLogic;
        }

        private IConnectorLogic GetConnectorLogic(int connectorId)
        {
            return Connectors.FirstOrDefault(c => c.ConnectorId == connectorId);
        }

        /// <summary>
        /// Creates the session in the database first, to obtain its id, then replaces the in-memory
        /// session, persists it, announces it to the backend, the profiles manager and the payment
        /// service, and beeps. The caller must call StartCharging afterwards.
        /// </summary>
        private void StartSession(SessionToken token, int connectorId, ChargePointSettings settings)
        {
            // The disconnect timer of the previous session is removed when a new session starts.
            if (_disconnectTimerId != null)
            {
                _timerService.RemoveTimer(_disconnectTimerId.Value);
            }

            var chargingStartedTime = DateTime.UtcNow;
            // The meter value at start is read before the record is saved, so the database and the
            // in-memory session hold the same starting value.
            var meterValueStart = EnergyMeter.GetMeterValue().Item1;
            long chargingSessionId = _chargingSessionRepository.SaveChargingSession(new Zenvibex.Charging.Common.BE.ChargingSession {
                ChargingAuthorizationId = token.ChargingAuthorizationId,
                IdentificationCode = token.IdTag.ToString(),
                ChargingMode = token.ChargingMode,
                ChargingReservationId = token.ReservationId,
                ChargingSessionStatus = Zenvibex.Charging.Common.BE.ChargingSessionStatus.Charging,
                ChargingStartedTime = chargingStartedTime,
                VehicleConnectedTime = token.VehicleConnectedTime,
                ConnectorId = connectorId,
                MeterValueStart = meterValueStart.Total,
                ProposedDepartureTime = token.ProposedDepartureTime,
                SelectedDepartureTime = token.SelectedDepartureTime,
                UserId = token.UserId,
                UserIdentificationId = token.UserIdentificationId
            });

            UserVehicle userVehicle = null;
            if (token.UserId != null)
            {
                userVehicle = _userVehicleRepository.GetUserVehicle(token.UserId.Value);
            }

            // Vehicle 0 is used when the user is unknown or has no vehicle.
            userVehicle ??= _userVehicleRepository.GetUserVehicle(0);

            // Starting a session always clears the reserved flag.
            _basicStates.Reserved = false;

            // A token without a charging mode falls back to the configured default mode. The
            // planned energy consumption starts as the vehicle's battery capacity.
            _chargingSession = new ChargingSession {
                Id = chargingSessionId,
                IsActive = true,
                ConnectorId = connectorId,
                ChargingMode = token.ChargingMode ?? settings.Session.DefaultChargingMode,
                StartTimeUtc = chargingStartedTime,
                ProposedDepartureTime = token.ProposedDepartureTime,
                SelectedDepartureTime = token.SelectedDepartureTime,
                MeterValueAtStart = meterValueStart,
                IdTag = token.IdTag,
                ParentIdTag = token.ParentIdTag,
                KmPerKWh = userVehicle.KmPerKWh,
                PlannedEnergyConsumption = userVehicle.BatteryCapacity,
                ReservationId = token.ReservationId
            };

            Console.WriteLine($"PlannedEnergyConsumption {_chargingSession.PlannedEnergyConsumption}");
            // Persisted before the backend is called, so a restart right after this point can
            // still restore the session.
            SavePersistentSessionState();

            _log.Info("ChargingSession started: {0}", JsonHelper.Serialize(_chargingSession));

            // When the IntermediateValue vendor message is configured, the start meter value is
            // sent as 0. Otherwise it is the total divided by 1000 and truncated. For example,
            // 12,345,678 is sent as 12345.
            int meterReadingValue = settings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.IntermediateValue) ? 0 : (int)(meterValueStart.Total / 1000);

            // The local session id is sent both in the request and with the call, so the response
            // can be matched to this session in HandleTransactionStartedResponseEvent.
            _commHandler.SendAsync(new StartTransactionCall {
                Request = new TransactionStartedRequest {
                    ConnectorId = connectorId,
                    IdTag = token.IdTag,
                    MeterStart = meterReadingValue,
                    ReservationId = token.ReservationId.HasValue ? (int?)_reservationManager.GetBackendReservationId(token.ReservationId.Value) : null,
                    Timestamp = chargingStartedTime,
                    AuthenticatedLocally = token.UserId != null,
                    SessionId = chargingSessionId
                },
                ChargingSessionId = _chargingSession.Id,
                UserIdentificationType = token.UserIdentificationType
            });

            _chargingProfilesManager.ChargingStarted(_chargingSession.ConnectorId);

            if (token.UserIdentificationType == UserIdentificationType.Bank_CreditCard)
            {
                // The payment call runs on the thread pool so the event thread is not blocked.
                _threadCreator.QueueOnThreadPool("Payment-ChargingStarted", () => _paymentService.ChargingStartedLocally(token.IdTag));
            }

            // The beep comes last, after the record, the backend call and the payment notification
            // have been issued.
            _beeper.Beep(BeepingMode.ChargingStarted);

        }

        /// <summary>
        /// Relies on the current session and is called after StartSession or a restore. It notifies
        /// the connector of the mode, starts metering, starts periodic reports if power management
        /// is enabled, and writes the departure time to Modbus.
        /// </summary>
        private void StartCharging(ChargePointSettings settings)
        {
            AlertConnectorLogicChargingModeChanged(_chargingSession.ConnectorId, _chargingSession.ChargingMode);

            _energyMeterService.StartSession(_chargingSession.Id, _chargingSession.ConnectorId, _chargingSession.MeterValueAtStart, _chargingSession.PlannedEnergyConsumption);

            // start reporting to the master if enabled
            if (settings.PowerManagement.IsEnabled())
            {
                // A periodic timer with the configured interval. Its ring events only report while
                // a session is active and remove the timer otherwise.
                _reportToMasterTimerId = _timerService.AddTimer(new TimerSpecification {
                    Type = TimerType.ReportToMaster,
                    Period = settings.PowerManagement.ShortStatusSendInterval,
                    RemoveTimerAfterRing = false
                });
            }

            lock (_modbusServer.InputLock)
            {
                const uint connectorDepartureTimeBaseRegister = 0;
                const uint incrementPerPort = 100;
                var registerAddress = EvseId == EvseIds.Evse1Id ? InputRegister.ConnectorDepartureTime : (connectorDepartureTimeBaseRegister + InputRegister.ConnectorDepartureTime + incrementPerPort);
                // The selected departure time is written when present, otherwise the proposed one.
                _modbusServer.SetInput(registerAddress, _chargingSession.SelectedDepartureTime ?? _chargingSession.ProposedDepartureTime);
            }
        }

        /// <summary>
        /// Follows session, then identification record, to find how the user identified. Any
        /// missing link falls back to RfidCard after logging an error.
        /// </summary>
        private UserIdentificationType GetUserIdentificationType(long chargingSessionId)
        {
            Zenvibex.Charging.Common.BE.ChargingSession chargingSession = _chargingSessionRepository.GetChargingSession(chargingSessionId);
            if (chargingSession == null)
            {
                _log.Error("Could not find charging session with id {0}. Cannot determine UserIdentificationType. RfidCard will be used as default.", chargingSessionId);
                return UserIdentificationType.RfidCard;
            }

            if (!chargingSession.UserIdentificationId.HasValue)
            {
                _log.Error("Charging session with id {0} doesn't have userIdentificationId. Cannot determine UserIdentificationType. RfidCard will be used as default.", chargingSessionId);
                return UserIdentificationType.RfidCard;
            }

            Zenvibex.Charging.Common.BE.UserIdentification userIdentification = _userIdentificationRepository.GetUserIdentification(chargingSession.UserIdentificationId.Value);
            if (userIdentification == null)
            {
                _log.Error("Could not find UserIdentification with id {0}. Cannot determine UserIdentificationType. RfidCard will be used as default.", chargingSession.UserIdentificationId.Value);
                return UserIdentificationType.RfidCard;
            }

            return userIdentification.UserIdentificationType;
        }

        /// <summary>
        /// Sends the reporting state to the diagnostic queue once per connector, writes the raw
        /// state to Modbus and then sends a full status to power management.
        /// </summary>
        private void ReportStatusChange(string reason, ChargePointSettings settings)
        {
            long sessionId = 0;
            int? connectorId = null;
            string state = GetReportingState(settings).Name();

            if (_chargingSession.IsActive)
            {
                sessionId = _chargingSession.Id;
                connectorId = _chargingSession.ConnectorId;
            }

            foreach (var connector in Connectors)
            {
                // The session id is attached only to the connector that carries the session.
                _diagnosticEventQueue.EnqueueStatusChange(connector.ConnectorId, state, reason, connector.ConnectorId == connectorId ? sessionId : (long?)null);
            }

            lock (_modbusServer.InputLock)
            {
                const uint connectorStateBaseRegister = 0;
                const uint incrementPerPort = 100;

                // The EVSE state register holds the raw State. The diagnostic reports above use
                // the reporting state, which can differ in plug-and-charge mode.
                var registerAddress = EvseId == EvseIds.Evse1Id ? InputRegister.EvseState : (connectorStateBaseRegister + InputRegister.EvseState + incrementPerPort);
                _modbusServer.SetInput(registerAddress, (ushort)State);
            }

            ReportStatusToPowerManagement(settings);
        }

        /// <summary>
        /// The state recorded with the event is the current raw State, except for overcurrent
        /// events, which are forced to Faulted.
        /// </summary>
        private void ReportEvent(EventTypeEnum eventType, string details)
        {
            int? sessionId = _chargingSession.IsActive ? (int)_chargingSession.Id : (int?)null;
            // Without a session, events are charged to the first connector.
            int connectorId = _chargingSession.IsActive ? _chargingSession.ConnectorId : Connectors[0].ConnectorId;

            var eventReportState = State.Name();
            // Handlers set the OverCurrent flag before reporting, but State is only recomputed
            // after the handler returns in ProcessEvents. So this event is forced to report
            // Faulted rather than the stale state.
            if (eventType == EventTypeEnum.OvercurrentProtectionOvercurrentDetected)
            {
                eventReportState = EvseState.Faulted.Name();
            }

            _diagnosticEventQueue.EnqueueEvseEvent(
                eventType, details,
                eventReportState,
                connectorId, sessionId
            );
        }

        /// <summary>
        /// Picks the screen from the new state and, for some states, the state that came before.
        /// Leaving any charging state for Available, Reserved or Unavailable shows the stopped
        /// screen instead of that state's own screen.
        /// </summary>
        private void ProposeForDisplay(EvseState currentState, EvseState previousState)
        {
            GuiTrigger? guiTrigger = null;

            switch (currentState)
            {
                // Zero only logs a warning. Unlisted states throw.
                case EvseState.Zero:
                    _log.Warn("Cannot ProposeForDisplay: {0}", currentState);
                    break;

                case EvseState.Available:
                    switch (previousState)
                    {
                        case EvseState.Charging:
                        case EvseState.SuspendedEv:
                        case EvseState.SuspendedEvse:
                            guiTrigger = GuiTrigger.Stopped;
                            break;
                        default:
                            guiTrigger = GuiTrigger.Reset;
                            break;
                    }

                    break;

                case EvseState.Preparing:
                    guiTrigger = GuiTrigger.Connected;
                    break;

                case EvseState.Charging:
                    guiTrigger = (previousState == EvseState.SuspendedEvse || previousState == EvseState.SuspendedEv)
                        ? GuiTrigger.CableReinserted
                        : GuiTrigger.Authorised;
                    break;

                case EvseState.SuspendedEvse:
                    guiTrigger = GuiTrigger.ChargeAllowed;
                    break;

                case EvseState.SuspendedEv:
                    guiTrigger = GuiTrigger.ChargingPaused;
                    break;

                case EvseState.Finishing:
                    guiTrigger = GuiTrigger.CarFinished;
                    break;

                case EvseState.Reserved:
                    switch (previousState)
                    {
                        case EvseState.Charging:
                        case EvseState.SuspendedEv:
                        case EvseState.SuspendedEvse:
                            guiTrigger = GuiTrigger.Stopped;
                            break;
                        default:
                            guiTrigger = GuiTrigger.Reserved;
                            break;
                    }

                    break;

                case EvseState.Unavailable:
                    switch (previousState)
                    {
                        case EvseState.Charging:
                        case EvseState.SuspendedEv:
                        case EvseState.SuspendedEvse:
                            guiTrigger = GuiTrigger.Stopped;
                            break;
                        default:
                            guiTrigger = GuiTrigger.Unavailable;
                            break;
                    }

                    break;

                case EvseState.Faulted:
                    // The overcurrent screen is chosen only when OverCurrent is the sole fault
                    // flag. Any extra flag set alongside it falls back to the generic fault
                    // screen.
                    guiTrigger = _basicStates.FaultFlags == EvseFaultFlags.OverCurrent
                        ? GuiTrigger.OvercurrentProtection
                        : GuiTrigger.Faulted;
                    break;

                default:
                    throw new ArgumentOutOfRangeException($"{nameof(currentState)}: {currentState}");
            }

            if (guiTrigger.HasValue)
            {
                _guiInformant.EvseProposeForDisplay(guiTrigger.Value, new EvseGuiTriggerData(EvseId));
            }
        }

        #endregion

        #region Instance Members

        /// <summary>
        /// Converts the current session, active or not, and writes it into this EVSE's entry under
        /// the persistent state lock, so it does not interleave with availability saves.
        /// </summary>
        private void SavePersistentSessionState()
        {
            PersistentChargingState persistentSession = _chargingSession.ToPersistent();

            // save it to persistent state
            lock (PersistentChargePointStateManager.Lock)
            {
                var chargePointState = PersistentChargePointStateManager.Get();

                var evseState = chargePointState.Evses.FirstOrDefault(e => e.EvseId == EvseId);
                // The persistent state is saved even when this EVSE is missing from it.
                if (evseState != null)
                {
                    evseState.CurrentCharging = persistentSession;
                }

                PersistentChargePointStateManager.Save(chargePointState);
            }
        }

        /// <summary>
        /// Gives the reason text attached to the status report after a state change. Unlisted
        /// states get a generic text instead of an exception.
        /// </summary>
        private static string GetStateDescription(EvseState state)
        {
            string stateDescription;
            switch (state)
            {
                case EvseState.Available:
                    stateDescription = "Connector became available.";
                    break;
                case EvseState.Charging:
                    stateDescription = "Charging session started or resumed.";
                    break;
                case EvseState.Faulted:
                    stateDescription = "Charger fault.";
                    break;
                case EvseState.Finishing:
                    stateDescription = "Charging session stopped, waiting for user to unplug vehicle.";
                    break;
                case EvseState.Preparing:
                    stateDescription = "Usage initiated (plug inserted, user authorised, remote start issued ...).";
                    break;
                case EvseState.Reserved:
                    stateDescription = "Connector reserved.";
                    break;
                case EvseState.SuspendedEv:
                    stateDescription = "Car paused charging.";
                    break;
                case EvseState.SuspendedEvse:
                    stateDescription = "Charging session paused due to power management constraints.";
                    break;
                case EvseState.Unavailable:
                    stateDescription = "Connector became unavailable.";
                    break;
                default:
                    stateDescription = "Unknown.";
                    break;
            }

            return stateDescription;
        }

        #endregion
    }
}
