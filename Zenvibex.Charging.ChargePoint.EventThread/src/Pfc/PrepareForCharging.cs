/*
 * Runs the prepare-for-charging workflow as a Stateless state machine over PfcState, with the
 * current state held in WorkflowState. ProcessEvents turns each batch of internal events into
 * PfcTriggerCombo entries in Triggers and then fires them in order. Derived classes supply
 * connector-event handling and optional action hooks. Session collects authentication, charging
 * mode and departure times between batches. When charging starts, EndPfcDueToChargingStarted
 * either puts a SessionToken into SessionTokenShell or stops charging. Initialize must run before
 * ProcessEvents, which throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Gui.Common;
using Stateless;
using ConnectorState = Zenvibex.Charging.ChargePoint.Common.BE.ConnectorState;
using Stateless.Graph;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    internal abstract class PrepareForCharging : IPrepareForCharging, IInternalEventSubscriber
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Rebuilt on every ProcessEvents call: cleared first, filled by the event handlers, then
        /// consumed by FireTriggers in insertion order.
        /// </summary>
        protected readonly List<PfcTriggerCombo> Triggers = new List<PfcTriggerCombo>();
        /// <summary>
        /// A null Id means no connector has been chosen yet. GetActiveConnector then falls back to
        /// a connector that is waiting for the cable or the car. ResetPfc sets Id back to null.
        /// </summary>
        protected readonly PfcActiveConnector ActiveConnector = new PfcActiveConnector();
        protected readonly IGuiInformant GuiInformant;
        protected readonly ConnectorLogicCollection Connectors;
        protected readonly IPowerManagementService PMService;
        protected readonly IInternalEventQueueAccess InternalEventQueue;
        protected readonly IThreadCreator ThreadCreator;
        protected readonly WorkflowState<PfcState> WorkflowState;
        /// <summary>
        /// Built with external state accessors, so WorkflowState.Value is the only store of the
        /// current state. This class configures no transitions, so what CanFire accepts depends on
        /// the configuration applied to this machine.
        /// </summary>
        protected readonly StateMachine<PfcState, PfcTrigger> Workflow;
        protected SessionTokenShell SessionTokenShell;
        /// <summary>
        /// ResetPfc replaces this object with a new one instead of clearing it, and seeds the new
        /// one with the configured default charging mode.
        /// </summary>
        protected PfcSession Session;
        protected IPfcToEvseCommunicator PfcToEvse;
        /// <summary>
        /// Set only by Initialize. ProcessEvents refuses to run while it is false.
        /// </summary>
        private bool _isInitialized;

        protected PrepareForCharging(IGuiInformant guiInformant,
            ConnectorLogicCollection connectorLogicCollection,
            IPowerManagementService pmService, IInternalEventQueueAccess internalEventQueue, IThreadCreator threadCreator)
        {
            GuiInformant = guiInformant;
            Connectors = connectorLogicCollection;
            PMService = pmService;
            InternalEventQueue = internalEventQueue;
            ThreadCreator = threadCreator;
            WorkflowState = new WorkflowState<PfcState>(PfcState.NoPfc, _log);
            Workflow = new StateMachine<PfcState, PfcTrigger>(() => WorkflowState.Value, s => WorkflowState.Value = s);
            Session = new PfcSession();
            // Operative by default. While IsOperative is false, ProcessEvents drops every event
            // batch without checking initialization.
            IsOperative = true;            
        }

        /// <summary>
        /// Supplies the token shell and the EVSE communicator, which the constructor does not take.
        /// This must happen before the first ProcessEvents call. Calling it again replaces both.
        /// </summary>
        public void Initialize(SessionTokenShell sessionTokenShell, IPfcToEvseCommunicator pfcToEvseCommunicator)
        {
            SessionTokenShell = sessionTokenShell;
            PfcToEvse = pfcToEvseCommunicator;
            _isInitialized = true;
        }

        public bool IsOperative { get; set; }

        /// <summary>
        /// Fires PfcEnded directly through ApplyTrigger instead of queuing it in Triggers. It does
        /// so on every branch, including a null Session or a refused authorization.
        /// </summary>
        protected void EndPfcDueToChargingStarted()
        {
            if(Session == null)
            {
                _log.Error("Charging started, but Session is null");
            }
            else
            {
                var auth = Session.Authentication;

                var authSettings = ChargePointSettingsProvider.Settings.Authorization;
                // A missing authentication is allowed only under PlugAndCharge. For example, with
                // any other authorization type and no AuthorizedAndReadyToCharge event in this
                // session, auth is null, so charging is stopped and no token is issued.
                if (auth == null && authSettings.Type != AuthorizationType.PlugAndCharge)
                {
                    _log.Error("Charging started, authorization is required, but no successful authorization was found.");

                    SendStopCharging("Charging started, authorization is required, but no successful authorization was found.");

                }
                else
                {
                    // The token is stored before AuthenticationWorkflowIdleInternalEvent is
                    // queued, so anything reacting to that event can already read it from the
                    // shell.
                    var sessionToken = GenerateSessionToken(auth);
                    SessionTokenShell.Put(sessionToken);

                    InternalEventQueue.Enqueue(new AuthenticationWorkflowIdleInternalEvent());
                }
            }
            ApplyTrigger(new PfcTriggerCombo(PfcTrigger.PfcEnded));
        }

        /// <summary>
        /// Builds the token in one of two ways. A null auth gets the configured plug-and-charge
        /// IdTag and UserId 1. Otherwise the identity fields come from auth. Both branches copy the
        /// charging mode, times and authorization id from Session.
        /// </summary>
        private SessionToken GenerateSessionToken(Authentication auth)
        {
            if (auth == null)
            {
                AuthorizationSettings authSettings = ChargePointSettingsProvider.Settings.Authorization;
                var idTag = new IdTag(authSettings.PlugAndChargeIDTag);
                PMService.GetDepartureTimePrediction(idTag);
                return new SessionToken
                {
                    UserId = 1,
                    ChargingMode = Session.ChargingMode,
                    VehicleConnectedTime = Session.VehicleConnectedTime,
                    ProposedDepartureTime = Session.ProposedDepartureTime,
                    SelectedDepartureTime = Session.SelectedDepartureTime,
                    IdTag = idTag,
                    ChargingAuthorizationId = Session.ChargingAuthorizationId
                };

            }
            PMService.GetDepartureTimePrediction(auth.IdTag);
            return new SessionToken
            {
                UserId = auth.UserId,
                ChargingMode = Session.ChargingMode,
                VehicleConnectedTime = Session.VehicleConnectedTime,
                ProposedDepartureTime = Session.ProposedDepartureTime,
                SelectedDepartureTime = Session.SelectedDepartureTime,
                ReservationId = auth.ChargingReservationId,
                IdTag = auth.IdTag,
                ParentIdTag = auth.ParentIdTag,
                UserIdentificationId = auth.UserIdentificationId,
                UserIdentificationType = auth.UserIdentificationType,
                ChargingAuthorizationId = Session.ChargingAuthorizationId
            };
        }

        /// <summary>
        /// The operative check comes before the initialization check, so a non-operative instance
        /// never throws here. Events are mapped to triggers in list order, and only then are the
        /// triggers fired.
        /// </summary>
        public void ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses)
        {
            if (!IsOperative)
                return;

            if (!_isInitialized) 
                throw new ApplicationException("PFC was not initialized");
           
            Triggers.Clear();
            foreach (var internalEvent in events)
            {
                AddTriggerForEvent(internalEvent);
            }
            FireTriggers();
        }

        private void AfterTriggerFired(PfcTriggerCombo triggerInfo)
        {

        }

        private void FireTriggers()
        {
            // Each fired trigger can change the state. A later trigger in the same batch may
            // therefore fail CanFire and be logged as an invalid transition instead of taking
            // effect.
            if (Triggers.Count > 1)
                _log.Info($"{Triggers.Count} PFC triggers are going to be executed. " +
                          "This could lead to state machine not responding to some" +
                          " of them (because previous triggers would change the state).");

            foreach (var triggerInfo in Triggers)
            {
                ApplyTrigger(triggerInfo);
                AfterTriggerFired(triggerInfo);
            }
        }

        /// <summary>
        /// An exception in any handler is logged and swallowed, so one bad event does not stop the
        /// rest of the batch from being mapped. Event types not listed in the switch add no
        /// trigger.
        /// </summary>
        private void AddTriggerForEvent(InternalEvent internalEvent)
        {
            try
            {
                switch (internalEvent)
                {
                    case ConnectorInternalEvent connectorEvent:
                        HandleConnectorStatusChanged(connectorEvent);
                        break;
                    case AuthorizedAndReadyToChargeInternalEvent authorizedEvent:
                        HandleAuthorizedAndReadyToCharge(authorizedEvent);
                        break;
                    case AuthorizedButReservedInternalEvent _:
                        HandleAuthorizedButReserved();
                        break;
                    case AuthenticationCancelledInternalEvent _:
                        HandleAuthenticationCancelled();
                        break;
                    case DepartureTimeChangedInternalEvent departureTimeChangedInternalEvent:
                        HandleDepartureTimeChanged(departureTimeChangedInternalEvent);
                        break;
                    case ChargingModeChangedInternalEvent chargingModeChangedInternalEvent:
                        HandleChargingModeChanged(chargingModeChangedInternalEvent);
                        break;
                    case TimerRingInternalEvent timerRingInternalEvent:
                        HandleTimerRang(timerRingInternalEvent);
                        break;
                }
            }
            catch (Exception e)
            {
                if (internalEvent == null)
                {
                    _log.Error(e, "internalEvent is null");
                }
                else
                {
                    _log.Error(e, "internalEvent.Type={0}", internalEvent.GetType());
                }
            }
        }

        /// <summary>
        /// Derived classes decide which triggers a connector event adds to Triggers. GetPfcTrigger
        /// is available to map a connector event type and state to a trigger.
        /// </summary>
        protected abstract void HandleConnectorStatusChanged(
            ConnectorInternalEvent connectorEvent);

        private void HandleAuthorizedButReserved()
        {
            Triggers.Add(new PfcTriggerCombo(PfcTrigger.AuthReserved));
        }

        private void HandleAuthorizedAndReadyToCharge(AuthorizedAndReadyToChargeInternalEvent e)
        {
            // The authorization data goes into Session while the event is mapped. It is therefore
            // already set when AuthAccepted fires later in FireTriggers, and GenerateSessionToken
            // can use it.
            Session.ChargingAuthorizationId = e.Data.ChargingAuthorizationId;
            Session.Authentication = new Authentication(e.Data.UserIdentificationType)
            {
                IdTag = e.Data.IdTag,
                ChargingReservationId = e.Data.ChargingReservationId,
                ParentIdTag = e.Data.ParentIdTag,
                Status = AuthenticationStatus.Success,
                ConnectorId = e.Data.ConnectorId,
                UserId = e.Data.UserId,
                UserIdentificationId = e.Data.UserIdentificationId
            };
            // A connector whose cable is already in the socket keeps precedence, as in SendStartCharging.
            ActiveConnector.Id ??= e.Data.ConnectorId;

            // This hook runs during event mapping, before any trigger of the current batch has
            // fired.
            AuthorizationAcceptedActions();

            Triggers.Add(new PfcTriggerCombo(PfcTrigger.AuthAccepted));

        }

        private void HandleAuthenticationCancelled()
        {
            AuthenticationCancelledActions();
        }

        private void HandleTimerRang(TimerRingInternalEvent timerRingInternalEvent)
        {
            // A timer ring counts only while the workflow is in PfcRunning and its id matches the
            // session's cable-connected timer. All other timers are ignored.
            if (Session != null && Workflow.IsInState(PfcState.PfcRunning) && timerRingInternalEvent.TimerId == Session.CableConnectedTimerId)
                PfcCableConnectedTimeoutRingActions();
        }

        /// <summary>
        /// Hook for derived classes. It does nothing by default.
        /// </summary>
        protected virtual void PfcCableConnectedTimeoutRingActions()
        {
        }

        /// <summary>
        /// Unlike departure time changes, charging mode changes are applied in every workflow
        /// state, including NoPfc. Only EVSE id 0 is handled.
        /// </summary>
        private void HandleChargingModeChanged(ChargingModeChangedInternalEvent chargingModeChangedInternalEvent)
        {
            if (Session == null)
                return;
            if (chargingModeChangedInternalEvent.EvseId != 0)
                return;

            Session.ChargingMode = chargingModeChangedInternalEvent.Mode;
            // Adopts the proposed time when none was selected. For example, if the proposed time
            // is 18:00 and the selected time is null, the selected time becomes 18:00. If both are
            // null, it stays null.
            if (!Session.SelectedDepartureTime.HasValue)
                Session.SelectedDepartureTime = Session.ProposedDepartureTime;

            GuiInformant.PfcProposeForDisplay(GuiTrigger.ChargingModeUpdated, new EvseGuiTriggerData(0));
        }

        private void HandleDepartureTimeChanged(DepartureTimeChangedInternalEvent departureTimeChangedInternalEvent)
        {
            // Departure time changes are ignored while no PFC is running or when the EVSE id is
            // not 0.
            if (WorkflowState.Value == PfcState.NoPfc || Session == null)
                return;
            if (departureTimeChangedInternalEvent.EvseId != 0)
                return;
            // IsProposed decides whether the value goes into ProposedDepartureTime or
            // SelectedDepartureTime. Either way, the GUI is told the departure time was updated.
            if (departureTimeChangedInternalEvent.IsProposed)
            {
                Session.ProposedDepartureTime = departureTimeChangedInternalEvent.DepartureTime;
                _log.Debug("Proposed departure time " + Session.ProposedDepartureTime);
            }
            else
            {
                Session.SelectedDepartureTime = departureTimeChangedInternalEvent.DepartureTime;
                _log.Debug("Departure time was set to " + Session.SelectedDepartureTime);
            }
            GuiInformant.PfcProposeForDisplay(GuiTrigger.DepartureTimeUpdated, new EvseGuiTriggerData(0));
        }

        protected virtual void AuthenticationCancelledActions()
        {
        }

        protected virtual void AuthorizationAcceptedActions()
        {
        }

        /// <summary>
        /// Without an Id, this returns the first connector in WaitingForCableInCar or
        /// WaitingForCarToStart, or null if there is none. With an Id that GetById cannot resolve,
        /// it logs an error and returns null.
        /// </summary>
        private IConnectorLogic GetActiveConnector()
        {
            if (!ActiveConnector.Id.HasValue)
            {
                return Connectors.GetConnectors().FirstOrDefault(c => c.LastState.State == ConnectorStateEnum.WaitingForCableInCar || c.LastState.State == ConnectorStateEnum.WaitingForCarToStart);
            }

            var id = ActiveConnector.Id.Value;
            var connector = Connectors.GetById(id);
            if (connector == null)
            {
                _log.Error("GetActiveConnector: Couldn't find connector with id {0}", id);
            }

            return connector;
        }

        protected void SendStartCharging()
        {
            try
            {
                // With exactly one connector, id 1 is used whatever ActiveConnector holds.
                // Otherwise the active connector's id is used, and the auth connector is consulted
                // only when that id is null.
                int? connectorId = (Connectors.Count == 1) ? 1 : ActiveConnector?.Id;

                int? authConnectorId = Session?.Authentication?.ConnectorId;

                int? startConnectorId = null;
                // In single connector mode ignore the auth connector id.
                if (connectorId != null)
                {
                    // Only ids 1 and 2 survive this mapping; any other value becomes null and
                    // leads to the start-on-all path. For example, an active id of 3 gives null,
                    // so StartChargingOnAll is called on connector 1.
                    startConnectorId = connectorId switch
                    {
                        1 => 1,
                        2 => 2,
                        _ => null,
                    };
                }
                else {
                    // In dual connector mode check if auth connector is not null.
                    if (authConnectorId != null)
                    {
                        startConnectorId = authConnectorId switch
                        {
                            1 => 1,
                            2 => 2,
                            _ => null,
                        };
                    }
                    else
                    {
                        // Auth is null
                        startConnectorId = 1;
                    }
                }

                // Now send the trigger.
                if (startConnectorId != null && startConnectorId != 0)
                {
                    // If GetById returns null here, the call throws, and the catch below logs it.
                    var connector = Connectors.GetById(startConnectorId.GetValueOrDefault());
                    connector.StartCharging();
                }
                else {
                    // Start charging on all connectors (by hardware).
                    // This is a helper call which starts charging on the first connector it finds.
                    // The getter function is bypassed becasue the physical wire (HWIF_CP_INT_HARDW_CSA) provides both connectors with the same signal.
                    var connector = Connectors.GetById(1);
                    connector.StartChargingOnAll();
                }
                
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not send StartCharging");
            }
        }

        /// <summary>
        /// Stops only the connector that GetActiveConnector resolves. When none is found, it logs
        /// and returns without stopping anything. Exceptions are logged, not rethrown.
        /// </summary>
        private void SendStopCharging(string reason)
        {
            _log.Info($"SendStopCharging reason: {reason}");
            try
            {
                IConnectorLogic activeConnector = GetActiveConnector();
                if (activeConnector == null)
                {
                    _log.Info("SendStopCharging: ActiveConnectorId was null");
                    return;
                }

                activeConnector.StopCharging();
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not send StopCharging");
            }
        }

        /// <summary>
        /// There is no exception handling here, so an exception from one connector stops the
        /// remaining lids from being unlocked and propagates to the caller.
        /// </summary>
        protected void UnlockLids()
        {
            foreach (var connector in Connectors.GetConnectors())
            {
                connector.UnlockLid();
            }
        }

        private void ApplyTrigger(PfcTriggerCombo triggerInfo)
        {
            try
            {
                // Checking CanFire first avoids Stateless throwing on a trigger that the current
                // state does not permit. A rejected trigger is logged and otherwise dropped.
                if (!Workflow.CanFire(triggerInfo.PfcTrigger))
                {
                    _log.Info($"{WorkflowState} --[{triggerInfo.PfcTrigger}]--X INVALID TRANSITION");
                    return;
                }

                var prevState = WorkflowState.Value;

                Workflow.Fire(triggerInfo.PfcTrigger);
                _log.Info($"{prevState} --[{triggerInfo.PfcTrigger}]--> {WorkflowState}");
                // The GUI proposal follows the state change. If it throws, the catch below logs
                // the error, but the transition has already happened.
                ProposeForDisplay(triggerInfo, WorkflowState.Value);
            }
            catch (Exception e)
            {
                _log.Error(e, "Trigger: {0}", JsonHelper.Serialize(triggerInfo));
            }
        }

        /// <summary>
        /// An AuthAccepted trigger always maps to the AuthAccepted GUI trigger, whatever the
        /// resulting state. Otherwise the GUI trigger follows the state. PfcRunning has no GUI
        /// counterpart and is only logged. An unknown state throws, and ApplyTrigger catches the
        /// exception.
        /// </summary>
        private void ProposeForDisplay(PfcTriggerCombo triggerInfo, PfcState resultingState)
        {
            GuiTrigger? guiTrigger = null;
            if (triggerInfo.PfcTrigger == PfcTrigger.AuthAccepted)
               guiTrigger = GuiTrigger.AuthAccepted;
            else
            {
                switch (resultingState)
                {
                    case PfcState.NoPfc:
                        guiTrigger = GuiTrigger.NoPfc;
                        break;
                    case PfcState.WaitingForCableInCar:
                        guiTrigger = GuiTrigger.WaitingForCableInCar;
                        break;
                    case PfcState.WaitingForCarToStart:
                        guiTrigger = GuiTrigger.WaitingForCarToStart;
                        break;
                    case PfcState.ChargingStarted:
                        guiTrigger = GuiTrigger.ChargingStarted;
                        break;
                    case PfcState.PfcRunning:
                        _log.Info("Cannot ProposeForDisplay: {0}", resultingState);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("resultingState:" + resultingState);
                }
            }

            if (guiTrigger != null)
                GuiInformant.PfcProposeForDisplay(guiTrigger.Value, triggerInfo.TriggerData);
        }

        /// <summary>
        /// Returns null when the event produces no trigger. For example, CableCheck maps to
        /// Status_WaitingForCarToStart, and CarPaused maps to Status_ChargingPaused. An unlisted
        /// connector state throws inside the try, so it is logged and null is returned.
        /// </summary>
        protected static PfcTrigger? GetPfcTrigger(ConnectorEventType subevent, ConnectorState connectorState)
        {
            try
            {
                switch (subevent)
                {
                    case ConnectorEventType.CableInSocketStateChanged_In:
                        return PfcTrigger.CableInSocketGained;
                    case ConnectorEventType.CableInSocketStateChanged_Out:
                        return PfcTrigger.CableInSocketLost;
                    case ConnectorEventType.ReasonForTerminationGained:
                        return PfcTrigger.CableInCarGained;
                    case ConnectorEventType.ReasonForTerminationLost:
                        return PfcTrigger.CableInCarLost;
                    case ConnectorEventType.connectorStateChanged:
                        switch (connectorState.State)
                        {
                            case ConnectorStateEnum.NotPresent:
                                return null;
                            case ConnectorStateEnum.Available:
                                return PfcTrigger.Status_Available;
                            case ConnectorStateEnum.WaitingForCableInCar:
                                return PfcTrigger.Status_WaitingForCableInCar;
                            case ConnectorStateEnum.WaitingForCarToStart:
                            case ConnectorStateEnum.CableCheck:
                                return PfcTrigger.Status_WaitingForCarToStart;
                            case ConnectorStateEnum.Charging:
                                return PfcTrigger.Status_Charging;
                            case ConnectorStateEnum.ChargingPVPause:
                            case ConnectorStateEnum.ChargingEVPause:
                            case ConnectorStateEnum.CarPaused:
                                return PfcTrigger.Status_ChargingPaused;
                            case ConnectorStateEnum.NotAvailable:
                            case ConnectorStateEnum.PostEvChCmdHandling:
                            case ConnectorStateEnum.Faulted:
                                return PfcTrigger.PfcEnded;
                            default:
                                throw new ArgumentOutOfRangeException("connectorState.State =" + connectorState.State);
                        }
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                var connectorStateJson = JsonHelper.Serialize(connectorState);

                _log.Error(e, "subevent=" + subevent + ", connectorState=" + connectorStateJson);
                return null;
            }
        }

        /// <summary>
        /// Clears the active connector, replaces Session with a fresh one using the configured
        /// default charging mode, and queues a PfcTimeoutInternalEvent. It does not change the
        /// workflow state.
        /// </summary>
        protected void ResetPfc()
        {
            ActiveConnector.Id = null;
            Session = new PfcSession
            {
                ChargingMode = ChargePointSettingsProvider.Settings.Session.DefaultChargingMode
            };
            InternalEventQueue.Enqueue(new PfcTimeoutInternalEvent());
        }

        /// <summary>
        /// A null Session gives an info object with default values. An unset charging mode is
        /// reported as AC_1Phase. IsCableInCar requires both an active connector id and
        /// State.PlugConnectedIntoVehicle. Any exception is logged, and null is returned.
        /// </summary>
        public PrepareForChargingInfo GetInfo()
        {
            try
            {
                var info = new PrepareForChargingInfo();
                if (Session == null)
                {
                    return info;
                }

                info.ChargingMode = Session.ChargingMode ?? ChargingMode.AC_1Phase;
                info.ProposedDepartureTime = Session.ProposedDepartureTime;
                info.SelectedDepartureTime = Session.SelectedDepartureTime;
                info.IsRunning = WorkflowState.Value != PfcState.NoPfc;
                // If State is null while Id has a value, this access throws, and GetInfo returns
                // null instead of an info object.
                info.IsCableInCar = ActiveConnector.Id.HasValue
                                               && ActiveConnector.State.PlugConnectedIntoVehicle;
                return info;
            }
            catch (Exception e)
            {
                _log.Error(e, "GetInfo");
                return null;
            }
        }

        /// <summary>
        /// Renders the configured transitions as a DOT graph through Stateless's UmlDotGraph.
        /// </summary>
        internal string GetWorkflowGraph()
        {
            return UmlDotGraph.Format(Workflow.GetInfo());
        }
    }
    
    

    /// <summary>
    /// Mutable holder shared by the workflow. A null Id means no connector is selected. State is
    /// read only by GetInfo.
    /// </summary>
    class PfcActiveConnector
    {
        public int? Id;
        public ConnectorState State;
    }
}
