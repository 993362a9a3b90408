/*
 * Runs the charge point's authorization workflow: it takes internal events in batches, moves a
 * four-state machine (Idle, WaitingForAuthResponse, AuthorizationAccepted, AuthorizationFailed),
 * keeps a list of the authentications seen, and tells the GUI what to show. ProcessEvents maps
 * each event to a handler. Most handlers run only after ConditionallyExecute has checked that
 * their workflow trigger may fire. A handler returns the GUI trigger to show, or null to leave the
 * state alone. ApplyTrigger then fires the workflow trigger and passes the GUI trigger on.
 * Handlers report onward by enqueuing further internal events, including some that come back to
 * this class in a later batch, and a one-shot timer limits how long an accepted authorization
 * waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.ChargePoint.EventThread.Pfc;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Stateless;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    /// <summary>
    /// Subscribes to internal events and owns the authorization state. Every method reads or
    /// changes the shared workflow state, the authentication list and the timer id without locking,
    /// so all calls are expected on the thread that calls ProcessEvents. The only work sent
    /// elsewhere is the card authorization in ConditionallyHandleRfidCardSwiped.
    /// </summary>
    internal class AuthenticationProcessor :
        IInternalEventSubscriber
    {
        /// <summary>
        /// Holds the workflow trigger to fire together with the GUI trigger and optional data to
        /// display once that transition has happened. ApplyTrigger consumes it.
        /// </summary>
        private class TriggerCombo
        {
            public AuthTrigger AuthTrigger { get; set; }
            public GuiTrigger GuiTrigger { get; set; }
            public GuiTriggerData Data { get; set; }

            public TriggerCombo(AuthTrigger trigger, GuiTrigger guiTrigger, GuiTriggerData data = null)
            {
                AuthTrigger = trigger;
                GuiTrigger  = guiTrigger;
                Data        = data;
            }
        }

        /// <summary>
        /// What a handler returns: only the GUI side. ConditionallyExecute adds the workflow
        /// trigger to make a TriggerCombo.
        /// </summary>
        private class GuiTriggerCombo
        {
            public GuiTrigger GuiTrigger { get; set; }
            public GuiTriggerData Data { get; set; }

            public GuiTriggerCombo(GuiTrigger guiTrigger, GuiTriggerData data = null)
            {
                GuiTrigger = guiTrigger;
                Data       = data;
            }
        }

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Stores the current state outside the Stateless machine. The machine reads and writes it
        /// through the accessor and mutator lambdas given in the constructor, so
        /// _workflowState.Value and _workflow.State always agree.
        /// </summary>
        private readonly WorkflowState<AuthState>           _workflowState;
        private readonly StateMachine<AuthState, AuthTrigger> _workflow;

        /// <summary>
        /// Authentications (card, remote, payment) for the current session, looked up by tag.
        /// Cleared on every return to Idle and on cancellation.
        /// </summary>
        private readonly AuthenticationList                _authenticationList = new AuthenticationList();
        private readonly IDiagnosticEventQueue             _diagnosticEventQueue;
        private readonly Zenvibex.Charging.Common.IThreadCreator _threadCreator;
        private readonly IGuiInformant                     _guiInformant;
        private readonly IInternalEventQueueAccess         _internalEventQueue;
        private readonly IReservationManager               _reservationManager;
        private readonly ITimerService                     _timerService;
        private readonly IEvse[]                           _evses;
        private readonly DriverCollection                  _drivers;
        /// <summary>
        /// Id of the pending authorization timer. Zero means no timer is pending: none was started
        /// (for example under PlugAndCharge), the list was reset, or the timer rang while the plug
        /// was in the vehicle. HandleConnectorStatusChanged relies on that last case.
        /// </summary>
        private          int                               _timerId;
        /// <summary>
        /// Plug-in-vehicle flag from the latest ConnectorInternalEvent. It is one value for all
        /// connectors, so it holds whatever the most recent connector event reported.
        /// </summary>
        private          bool                              _isCableInCar;

        public AuthenticationProcessor(IDiagnosticEventQueue diagnosticEventQueue, 
                                       Zenvibex.Charging.Common.IThreadCreator threadCreator,
                                       IGuiInformant                 guiInformant,
                                       IInternalEventQueueAccess     internalEventQueue,
                                       IReservationManager           reservationManager,
                                       ITimerService                 timerService,
                                       IEvse[]                       evses, 
                                       DriverCollection              drivers)
        {
            _diagnosticEventQueue = diagnosticEventQueue;
            _threadCreator        = threadCreator;
            _guiInformant         = guiInformant;
            _internalEventQueue   = internalEventQueue;
            _reservationManager   = reservationManager;
            _timerService         = timerService;
            _evses                = evses;
            _drivers              = drivers;

            // Starts operative. Setting IsOperative to false makes ProcessEvents drop whole
            // batches; nothing is buffered for later.
            IsOperative = true;

            _workflowState = new WorkflowState<AuthState>(AuthState.Idle, _log);
            // The machine must be configured before any event is processed, because CanFire and
            // Fire consult the configuration made in ConfigureWorkflow.
            _workflow      = new StateMachine<AuthState, AuthTrigger>(() => _workflowState.Value, s => _workflowState.Value = s);
            ConfigureWorkflow();
        }

        /// <summary>
        /// Checked once per batch, so a change made while a batch is being processed takes effect
        /// from the next batch.
        /// </summary>
        public bool IsOperative { get; set; }

        /// <summary>
        /// Defines the allowed transitions. A trigger not listed for the current state makes
        /// CanFire return false, and the event is then only logged. For example, AuthTrigger.Idle
        /// is permitted only from AuthorizationAccepted and AuthorizationFailed.
        /// </summary>
        private void ConfigureWorkflow()
        {
            // Idle's entry action clears the session. Leaving Idle is possible only by a card
            // authorization starting, a remote start being authorized, or a payment
            // preauthorization. Charging-finished and cancellation are explicitly ignored here.
            _workflow.Configure(AuthState.Idle)
                     .OnEntry(Reset)
                     .Ignore(AuthTrigger.ChargingFinished)
                     .Permit(AuthTrigger.AuthorizationStarted, AuthState.WaitingForAuthResponse)
                     .Permit(AuthTrigger.RemoteStartAuthorized, AuthState.AuthorizationAccepted)
                     .Permit(AuthTrigger.AuthorizedByPayment, AuthState.AuthorizationAccepted)
                     .Ignore(AuthTrigger.AuthorizationCancelled);

            // While a card is being verified, the outcome (accepted, failed, cancelled, or
            // reserved by someone else) decides the next state. Finished charging also returns to
            // Idle.
            _workflow.Configure(AuthState.WaitingForAuthResponse)
                     .Permit(AuthTrigger.ChargingFinished, AuthState.Idle)
                     .Permit(AuthTrigger.AuthorizationAccepted, AuthState.AuthorizationAccepted)
                     .Permit(AuthTrigger.AuthorizationFailed, AuthState.AuthorizationFailed)
                     .Permit(AuthTrigger.AuthorizationCancelled, AuthState.Idle)
                     .Permit(AuthTrigger.ReservedByAnotherUser, AuthState.Idle);

            // Re-entry lets a further acceptance, for example an authorization accepted during
            // charging, be fired again and shown. AuthorizationStarted moves back to waiting when
            // another card starts verification.
            _workflow.Configure(AuthState.AuthorizationAccepted)
                     .PermitReentry(AuthTrigger.AuthorizationAccepted)
                     .Permit(AuthTrigger.Idle,                 AuthState.Idle)
                     .Permit(AuthTrigger.ChargingFinished,     AuthState.Idle)
                     .Permit(AuthTrigger.AuthorizationStarted, AuthState.WaitingForAuthResponse)
                     .Permit(AuthTrigger.AuthorizationCancelled, AuthState.Idle);

            // From a failed state a new card, remote start or payment can try again without first
            // going back to Idle.
            _workflow.Configure(AuthState.AuthorizationFailed)
                     .Permit(AuthTrigger.Idle,                   AuthState.Idle)
                     .Permit(AuthTrigger.ChargingFinished,       AuthState.Idle)
                     .Permit(AuthTrigger.AuthorizationStarted,   AuthState.WaitingForAuthResponse)
                     .Permit(AuthTrigger.RemoteStartAuthorized,  AuthState.AuthorizationAccepted)
                     .Permit(AuthTrigger.AuthorizedByPayment,  AuthState.AuthorizationAccepted)
                     .Permit(AuthTrigger.AuthorizationCancelled, AuthState.Idle);
        }

        /// <summary>
        /// Entry action of Idle. Zeroing the timer id makes any timer still pending ring unmatched
        /// in HandleTimerRang.
        /// </summary>
        private void Reset()
        {
            _authenticationList.Clear();
            _timerId = 0;
        }

        /// <summary>
        /// Events are processed in list order, and each one may change the state that the next one
        /// is checked against. Events enqueued by handlers are not added to this list, so they come
        /// back in a later batch. connectorStatuses is used only when a timer rings.
        /// </summary>
        public void ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses)
        {
            if (!IsOperative)
                return;

            foreach (InternalEvent e in events)
            {
                TriggerCombo t = null;

                switch (e)
                {
                    // Sent by this class after a failure, cancellation or acceptance during
                    // charging, so that the GUI and the state return to idle one batch later. The
                    // clearing duplicates Reset, because the Idle trigger enters Idle from
                    // Accepted or Failed and runs the entry action.
                    case AuthenticationWorkflowIdleInternalEvent authenticationWorkflowIdleInternalEvent:
                        t = ConditionallyExecute(AuthTrigger.Idle, () =>
                        {
                            _authenticationList.Clear();
                            _timerId = 0;
                            return new GuiTriggerCombo(GuiTrigger.CableDisconnectedResetable);
                        });
                        break;

                    // Card swipes decide their own trigger, because a repeated swipe cancels
                    // instead of starting a new authorization.
                    case RfidCardSwipedInternalEvent rfidCardSwipedInternalEvent:
                        t = ConditionallyHandleRfidCardSwiped(rfidCardSwipedInternalEvent);
                        break;

                    case AuthorizationStartedInternalEvent authorizationStartedInternalEvent:
                        t = ConditionallyExecute(AuthTrigger.AuthorizationStarted,
                                                 () => HandleAuthorizationStarted(authorizationStartedInternalEvent));
                        break;

                    case AuthorizationFailedInternalEvent authorizationFailedInternalEvent:
                        t = ConditionallyExecute(AuthTrigger.AuthorizationFailed,
                                                 () => HandleAuthorizationFailed(authorizationFailedInternalEvent));
                        break;

                    case NewAuthorizationAcceptedInternalEvent newAuthorizationAcceptedInternalEvent:
                        t = ConditionallyHandleNewAuthorizationAccepted(newAuthorizationAcceptedInternalEvent);
                        break;

                    case AuthenticationCancelledInternalEvent authenticationCancelledInternalEvent:
                        t = ConditionallyExecute(AuthTrigger.AuthorizationCancelled,
                                                 () => HandleAuthenticationCancelledThroughGui(authenticationCancelledInternalEvent));
                        break;

                    case AuthorizationAcceptedDuringChargingInternalEvent authorizationAcceptedDuringChargingInternalEvent:
                        t = ConditionallyHandleAuthorizationAcceptedDuringCharging(authorizationAcceptedDuringChargingInternalEvent);
                        break;

                    // A remote start is fired as a transition only in Idle or AuthorizationFailed.
                    // In the other two states the handler is still run directly, so the task is
                    // answered with "Authorization in progress" and no transition happens.
                    case RemoteStartTransactionTask remoteStartTransactionTask:
                        if (_workflow.CanFire(AuthTrigger.RemoteStartAuthorized))
                            t = ConditionallyExecute(AuthTrigger.RemoteStartAuthorized, () => HandleRemoteStartTransaction(remoteStartTransactionTask));
                        else
                            HandleRemoteStartTransaction(remoteStartTransactionTask);
                        break;

                    case PaymentPreauthorizedInternalEvent paymentPreauthorizedInternalEvent:
                        t = ConditionallyExecute(AuthTrigger.AuthorizedByPayment, () => HandlePaymentPreauthorized(paymentPreauthorizedInternalEvent));
                        break;

                    // Any timer ring is tried as a cancellation. HandleTimerRang returns null for
                    // rings of other timers, or when the plug is in the vehicle, and then nothing
                    // is fired.
                    case TimerRingInternalEvent timerRingInternalEvent:
                        t = ConditionallyExecute(AuthTrigger.AuthorizationCancelled, () => HandleTimerRang(timerRingInternalEvent, connectorStatuses));
                        break;
                    
                    // Stopping charging resets the display and returns to Idle, but only from
                    // Accepted or Failed, where the Idle trigger is permitted.
                    case StopChargingInternalEvent _:
                        t = ConditionallyExecute(AuthTrigger.Idle, () => new GuiTriggerCombo(GuiTrigger.CableDisconnectedResetable));
                        break;

                    case ConnectorInternalEvent connectorInternalEvent:
                        t = HandleConnectorStatusChanged(connectorInternalEvent);
                        break;
                }

                // A null result means the trigger was not allowed or the handler chose to change
                // nothing, so neither the state nor the GUI is updated.
                if (t != null)
                {
                    ApplyTrigger(t);
                }
            }
        }

        /// <summary>
        /// Payment preauthorization counts as a successful credit-card authentication straight
        /// away. No verification round-trip follows; the session is set ready to charge on the
        /// event's connector.
        /// </summary>
        private GuiTriggerCombo HandlePaymentPreauthorized(PaymentPreauthorizedInternalEvent evt)
        {
            // Under PlugAndCharge payments are not used for authorization. Returning null leaves
            // the state as it is.
            if (ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.PlugAndCharge)
                return null;

            // When every EVSE is faulted nothing can charge, so the event is dropped with only a
            // warning.
            if (!_evses.Where(ev => ev.State != EvseState.Faulted).Any())
            {
                _log.Warn("All evses are in faulted state.");
                return null;
            }

            var authentication = new Authentication(UserIdentificationType.Bank_CreditCard)
                                 {
                                     IdTag           = evt.IdTag,
                                     Status          = AuthenticationStatus.Success
                                 };
            _authenticationList.Add(authentication);

            var eventData = new AuthorizationEventData(evt.IdTag, UserIdentificationType.Bank_CreditCard, evt.ConnectorId);

            // The timer is started before the ready event is enqueued, so the time allowed for
            // plugging in counts from acceptance.
            StartAuthorizationTimer();
            _internalEventQueue.Enqueue(new AuthorizedAndReadyToChargeInternalEvent(eventData));
            return new GuiTriggerCombo(GuiTrigger.AuthAccepted, new EvseGuiTriggerData(evt.ConnectorId));
        }

        /// <summary>
        /// Runs the handler only when the trigger is currently allowed, so its side effects (list
        /// changes, enqueued events, timers) never happen for a transition that would be rejected.
        /// A null from the handler cancels the transition but keeps any side effects the handler
        /// already made.
        /// </summary>
        private TriggerCombo ConditionallyExecute(AuthTrigger trigger, Func<GuiTriggerCombo> triggerFunc)
        {
            if (!_workflow.CanFire(trigger))
            {
                _log.Warn("Workflow is in state {0}, cannot fire {1}", _workflow.State, trigger);
                return null;
            }

            GuiTriggerCombo g = triggerFunc();
            if (g == null)
                return null;

            return new TriggerCombo(trigger, g.GuiTrigger, g.Data);
        }

        /// <summary>
        /// Starts a one-shot timeout for an accepted authorization, unless PlugAndCharge is used. A
        /// new call replaces _timerId, so an older timer still pending later rings with an id that
        /// no longer matches and is ignored.
        /// </summary>
        private void StartAuthorizationTimer()
        {
            ChargePointSettings settings = ChargePointSettingsProvider.Settings;
            if (settings.Authorization.Type != AuthorizationType.PlugAndCharge)
            {
                TimerSpecification timerSpecification = new TimerSpecification
                                                        {
                                                            Description         = "Pfc Authorization Timeout",
                                                            DueTime             = settings.Authorization.AuthorizationTimeout,
                                                            Period              = TimeSpan.Zero,
                                                            RemoveTimerAfterRing = true,
                                                            Type                = TimerType.OneShot
                                                        };
                // The returned id is what a later TimerRingInternalEvent is compared against. Any
                // non-zero id marks a pending timeout.
                _timerId = _timerService.AddTimer(timerSpecification);
            }
        }

        /// <summary>
        /// Handles the authorization timeout. Only a ring of the current timer counts. If any
        /// connector reports the plug in the vehicle (PlugConnectedIntoVehicle together with
        /// CABLE_IN_VEHICLE), the authorization is kept and the timer id is zeroed. Otherwise the
        /// session is cancelled with a timeout cause.
        /// </summary>
        private GuiTriggerCombo HandleTimerRang(TimerRingInternalEvent timerRingInternalEvent, ConnectorState[] connectorStatuses)
        {
            if (timerRingInternalEvent.TimerId == _timerId)
            {
                // If plug is connected into the vehicle, we can't timeout the authorization.
                bool timerShouldBeReseted = false;
                foreach (var state in connectorStatuses)
                {
                    if (state.PlugConnectedIntoVehicle && (state.State == ConnectorStateEnum.CABLE_IN_VEHICLE))
                    {
                        timerShouldBeReseted = true;
                    }
                }
                if (timerShouldBeReseted)
                {
                    // Zeroing here, while the state stays AuthorizationAccepted, is the marker
                    // HandleConnectorStatusChanged checks. When the plug later leaves the vehicle,
                    // the timeout is completed there.
                    _timerId = 0;
                    _log.Info("Authorization timer elapsed, but plug is connected into vehicle, so we will continue to wait for charging to start.");
                    return null;
                }
                else
                {
                    // TimeSpan formats as hh:mm:ss, so a 120-second timeout appears as "00:02:00".
                    _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.AUTHENTICATION_FAILED, $"Authorization timed out after {ChargePointSettingsProvider.Settings.Authorization.AuthorizationTimeout} (hh:mm:ss)");

                    // Read before Clear so that the cancellation event can still carry the user's
                    // identification type and tag.
                    Authentication firstSuccessful = _authenticationList.GetFirstSuccessful();

                    _authenticationList.Clear();

                    _internalEventQueue.Enqueue(
                        new AuthenticationCancelledInternalEvent(AuthenticationCancelledInternalEvent.CancellationCause.OnTimeout,
                                                                 firstSuccessful?.UserIdentificationType,
                                                                 firstSuccessful?.IdTag));

                    // The AuthorizationCancelled trigger this is paired with moves the workflow to
                    // Idle, whose entry clears the list again.
                    return new GuiTriggerCombo(GuiTrigger.AuthTimedOut);
                }
            }

            return null;
        }

        /// <summary>
        /// Handles a cancellation event, whether from the GUI or enqueued by this class on a
        /// timeout or a repeated swipe. A missing tag is filled in on the event object itself from
        /// the first successful authentication, so later readers of the same event see the user it
        /// belonged to.
        /// </summary>
        private GuiTriggerCombo HandleAuthenticationCancelledThroughGui(AuthenticationCancelledInternalEvent evt)
        {
            if (evt.IdTag == null)
            {
                Authentication successfulAuthentication = _authenticationList.GetFirstSuccessful();
                if (successfulAuthentication != null)
                {
                    evt.UserIdentificationType = successfulAuthentication.UserIdentificationType;
                    evt.IdTag = successfulAuthentication.IdTag;
                }
            }

            _authenticationList.Clear();

            // The workflow reaches Idle through the AuthorizationCancelled trigger. The Idle event
            // enqueued here is processed in a later batch, when the state is normally already
            // Idle.
            _internalEventQueue.Enqueue(new AuthenticationWorkflowIdleInternalEvent());

            return new GuiTriggerCombo(GuiTrigger.AuthDeferred);
        }

        /// <summary>
        /// The idle event is enqueued whatever the outcome, so the accepted or failed display is
        /// followed by a return to Idle one batch later. An EVSE id on the event means the
        /// authorization was used on that EVSE. Without it the authorization is shown as rejected.
        /// </summary>
        private TriggerCombo ConditionallyHandleAuthorizationAcceptedDuringCharging(AuthorizationAcceptedDuringChargingInternalEvent authorizationAcceptedDuringChargingInternalEvent)
        {
            _internalEventQueue.Enqueue(new AuthenticationWorkflowIdleInternalEvent());

            if (authorizationAcceptedDuringChargingInternalEvent.UsedOnEvseId.HasValue)
            {
                // Allowed from WaitingForAuthResponse, or as re-entry of AuthorizationAccepted.
                return ConditionallyExecute(
                                            AuthTrigger.AuthorizationAccepted,
                                            () => new GuiTriggerCombo(GuiTrigger.AuthAcceptedWhileCharging,
                                                                      new EvseGuiTriggerData(authorizationAcceptedDuringChargingInternalEvent.UsedOnEvseId.Value)));
            }

            // AuthorizationFailed is permitted only from WaitingForAuthResponse. In other states
            // this outcome is logged and nothing is shown.
            return ConditionallyExecute(AuthTrigger.AuthorizationFailed,
                                        () => new GuiTriggerCombo(GuiTrigger.AuthRejectedWhileCharging,
                                                                  new AuthGuiTriggerData(ChargingAuthorizationStatus.REJECTED)));
        }

        /// <summary>
        /// Fires the trigger and then updates the GUI. CanFire is checked again right before Fire
        /// because the handler has run since the first check, and a failed check only logs.
        /// Exceptions from the machine or the GUI are logged and swallowed, so one bad event does
        /// not stop the rest of the batch.
        /// </summary>
        private void ApplyTrigger(TriggerCombo trigger)
        {
            try
            {
                if (!_workflow.CanFire(trigger.AuthTrigger))
                {
                    _log.Warn("{0} --[{1}]--X INVALID TRANSITION", _workflowState, trigger.AuthTrigger);
                    return;
                }

                AuthState oldState = _workflowState.Value;
                _workflow.Fire(trigger.AuthTrigger);
                _log.Info("{0} --[{1}]--> {2}", oldState, trigger.AuthTrigger, _workflowState);

                // The GUI is told only after the transition succeeded, so the display never runs
                // ahead of the workflow state.
                _guiInformant.AuthProposeForDisplay(trigger.GuiTrigger, trigger.Data);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Trigger: {0}", trigger.AuthTrigger);
            }
        }

        /// <summary>
        /// Marks the authentication for this tag as being verified. A tag that never passed through
        /// a card swipe, so is not in the list, gets a new Local_IdTag entry so that later accepted
        /// or failed events find it.
        /// </summary>
        private GuiTriggerCombo HandleAuthorizationStarted(AuthorizationStartedInternalEvent authorizationStartedInternalEvent)
        {
            var        idTag           = authorizationStartedInternalEvent.Data.IdTag;
            Authentication aToVerify         = _authenticationList.GetByCardSerial(idTag);

            if (aToVerify == null)
            {
                UserIdentificationType userIdentificationType = UserIdentificationType.Local_IdTag;
                _log.Warn($"HandleAuthorizationStarted: did not find authorization with cardSerial {idTag}, so we'll add one on the fly with UserIdentificationType={userIdentificationType}");
                aToVerify = new Authentication(userIdentificationType) {IdTag = idTag};
                aToVerify.Status = AuthenticationStatus.Verifying;
                // Add or replace a new authentication object to be verified
                _authenticationList.AddOrReplace(aToVerify);
            }
            else
            {
                aToVerify.Status = AuthenticationStatus.Verifying;
            }

            return new GuiTriggerCombo(GuiTrigger.AuthStarted);
        }

        /// <summary>
        /// Records the rejection on the matching authentication if there is one. Either way the GUI
        /// shows the rejection, and an idle event is enqueued so the workflow leaves
        /// AuthorizationFailed on a later batch.
        /// </summary>
        private GuiTriggerCombo HandleAuthorizationFailed(AuthorizationFailedInternalEvent authorizationFailedInternalEvent)
        {
            var        idTag           = authorizationFailedInternalEvent.Data.IdTag;
            Authentication aToVerify         = _authenticationList.GetByCardSerial(idTag);
            if (aToVerify == null)
            {
                _log.Warn($"No authentication with CardSerial {idTag}");
            }
            else
            {
                aToVerify.Status              = AuthenticationStatus.Fail;
                aToVerify.AuthorizationResult = authorizationFailedInternalEvent.AuthorizationResult;
            }

            _internalEventQueue.Enqueue(new AuthenticationWorkflowIdleInternalEvent());

            return new GuiTriggerCombo(GuiTrigger.AuthRejected,
                                       new AuthGuiTriggerData(authorizationFailedInternalEvent.AuthorizationResult));
        }

        /// <summary>
        /// Accepts a verified authorization only if the user can occupy EVSE 1 or EVSE 2, checked
        /// by reservation with tag and parent tag. Both checks run before the workflow check, and
        /// the second runs even when the first succeeds, so both results are known for choosing
        /// connector and reservation. If neither EVSE can be occupied, ReservedByAnotherUser
        /// returns the workflow from waiting to Idle.
        /// </summary>
        private TriggerCombo ConditionallyHandleNewAuthorizationAccepted(NewAuthorizationAcceptedInternalEvent e)
        {
            Option<ChargingReservation> reservation1 = Option.None;
            Option<ChargingReservation> reservation2 = Option.None;

            // _evses.Length guards keep a single-EVSE station from querying EVSE 2. With no EVSEs
            // both flags are false and the reserved branch is taken.
            bool canOccupy1 = _evses.Length >= 1 && _reservationManager.TryOccupy(1, e.Data.IdTag, e.Data.ParentIdTag, out reservation1);
            bool canOccupy2 = _evses.Length >= 2 && _reservationManager.TryOccupy(2, e.Data.IdTag, e.Data.ParentIdTag, out reservation2);

            if (canOccupy1 || canOccupy2)
            {
                return ConditionallyExecute(AuthTrigger.AuthorizationAccepted, () =>
                {
                    AuthorizationEventData d = e.Data;
                    // A connector given with the identification (Modbus, EVSE of the reader) is kept.
                    d.ConnectorId = d.ConnectorId ?? (canOccupy1 ? (int?)1 : canOccupy2 ? (int?)2 : null);
                    Authentication authentication = new Authentication(e.Data.UserIdentificationType)
                                                    {
                                                        UserId = e.Data.UserId,
                                                        UserIdentificationId = e.Data.UserIdentificationId,
                                                        ChargingReservationId = e.Data.ChargingReservationId,
                                                        ConnectorId = e.Data.ConnectorId,
                                                        IdTag = e.Data.IdTag,
                                                        ParentIdTag = e.Data.ParentIdTag,
                                                        Status = AuthenticationStatus.Success,
                                                        AuthorizationResult = e.AuthorizationResult,
                                                    };
                    // A reservation found for EVSE 1 wins over one for EVSE 2. Its ids are written
                    // both into the event data passed on and into the stored authentication.
                    if (reservation1.HasValue)
                    {
                        e.Data.ChargingReservationId = reservation1.Value.ChargingReservationId;
                        e.Data.ChargingReservationConnectorId = reservation1.Value.ConnectorId;
                        authentication.ChargingReservationId = reservation1.Value.ChargingReservationId;
                    }
                    else if (reservation2.HasValue)
                    {
                        e.Data.ChargingReservationId = reservation2.Value.ChargingReservationId;
                        e.Data.ChargingReservationConnectorId = reservation2.Value.ConnectorId;
                        authentication.ChargingReservationId = reservation2.Value.ChargingReservationId;
                    }
                    // Replaces any entry for the same tag, such as the Verifying one from the
                    // swipe, with the accepted one.
                    _authenticationList.AddOrReplace(authentication);
                    StartAuthorizationTimer();
                    _internalEventQueue.Enqueue(new AuthorizedAndReadyToChargeInternalEvent(e.Data));
                    return new GuiTriggerCombo(GuiTrigger.AuthAccepted);
                });
                
            }
            else
            {
                // Permitted only while waiting for an authorization response. The reserved event
                // tells the rest of the system that the user was authorized but cannot charge
                // here.
                return ConditionallyExecute(AuthTrigger.ReservedByAnotherUser, () =>
                                                                               {
                                                                                   _internalEventQueue.Enqueue(new AuthorizedButReservedInternalEvent(e.Data));
                                                                                   return new GuiTriggerCombo(GuiTrigger.AuthRejectedReserved);
                                                                               });
            }
        }

        /// <summary>
        /// Answers a remote start request and, on acceptance, creates a Local_Central
        /// authentication ready to charge. Every early exit finishes the task as rejected and
        /// returns null, so no transition fires. The EVSE decides acceptance in
        /// CompleteRemoteStartTask, and only a finished task with an Accepted result leads to the
        /// AuthAccepted display.
        /// </summary>
        private GuiTriggerCombo HandleRemoteStartTransaction(RemoteStartTransactionTask remoteStartTransactionTask)
        {
            // Any card or remote authorization already running or accepted blocks a new remote
            // start.
            if (_workflowState.Value == AuthState.WaitingForAuthResponse
                || _workflowState.Value == AuthState.AuthorizationAccepted)
            {
                remoteStartTransactionTask.TaskFinished(new RemoteStartTransactionTaskResult(RemoteStartStopStatus.Rejected,
                                                                                             "Authorization in progress"));
                return null;
            }

            // Without a connector id (0) the first connector of a free EVSE that can be occupied is taken, as for a card.
            if (remoteStartTransactionTask.Parameters.ConnectorId == 0) remoteStartTransactionTask.Parameters.ConnectorId = _evses.Where(ev => ev.State == EvseState.Available || ev.State == EvseState.Preparing || ev.State == EvseState.Reserved).SelectMany(ev => ev.Connectors).Select(c => c.ConnectorId).FirstOrDefault(id => _reservationManager.TryOccupy(id, remoteStartTransactionTask.Parameters.IdTag, null, out _));
            // Confirms that the chosen connector can be occupied by this tag, and gets its
            // reservation if one exists. When connector 0 found no free connector, FirstOrDefault
            // leaves it at 0 and this check is made for 0.
            if (!_reservationManager.TryOccupy(remoteStartTransactionTask.Parameters.ConnectorId,
                                               remoteStartTransactionTask.Parameters.IdTag,
                                               null,
                                               out var reservation))
            {
                remoteStartTransactionTask.TaskFinished(new RemoteStartTransactionTaskResult(RemoteStartStopStatus.Rejected, "Connector is already reserved by another user."));
                return null;
            }

            // Finds the EVSE that owns the connector id; an id not belonging to any EVSE gives
            // null.
            IEvse evse = _evses
                        .SelectMany(e => e.Connectors, (e, c) => new {e, c})
                        .Where(a => a.c.ConnectorId == remoteStartTransactionTask.Parameters.ConnectorId)
                        .Select(a => a.e)
                        .FirstOrDefault();

            if (evse == null)
            {
                remoteStartTransactionTask.TaskFinished(new RemoteStartTransactionTaskResult(RemoteStartStopStatus.Rejected, $"Could not find EVSE for connector id {remoteStartTransactionTask.Parameters.ConnectorId}"));
                return null;
            }

            // Hands the task to the EVSE, which sets the status and result read right after.
            evse.CompleteRemoteStartTask(remoteStartTransactionTask);

            bool authResultIsSuccessfull = remoteStartTransactionTask.Status == TaskInternalEventStatus.Finished
                                           && remoteStartTransactionTask.Result != null
                                           && remoteStartTransactionTask.Result.RemoteStartStopStatus == RemoteStartStopStatus.Accepted;

            if (!authResultIsSuccessfull)
            {
                return null;
            }

            Authentication authentication = new Authentication(UserIdentificationType.Local_Central)
                                            {
                                                IdTag  = remoteStartTransactionTask.Parameters.IdTag,
                                                Status = AuthenticationStatus.Success
                                            };

            AuthorizationEventData eventData = new AuthorizationEventData(remoteStartTransactionTask.Parameters.IdTag,
                                                                        UserIdentificationType.Local_Central,
                                                                        remoteStartTransactionTask.Parameters.ConnectorId);

            // A reservation held by this tag is linked to the session, as for a card
            // authorization.
            if (reservation.HasValue)
            {
                eventData.ChargingReservationId = reservation.Value.ChargingReservationId;
                eventData.ChargingReservationConnectorId = reservation.Value.ConnectorId;
                authentication.ChargingReservationId = reservation.Value.ChargingReservationId;
            }

            _authenticationList.AddOrReplace(authentication);

            StartAuthorizationTimer();
            _internalEventQueue.Enqueue(new AuthorizedAndReadyToChargeInternalEvent(eventData));

            return new GuiTriggerCombo(GuiTrigger.AuthAccepted, new EvseGuiTriggerData(remoteStartTransactionTask.Parameters.ConnectorId));
        }

        /// <summary>
        /// A first swipe of a tag adds a Verifying authentication and starts authorization on the
        /// thread pool. This path returns null, so the swipe itself does not move the workflow. A
        /// swipe of a tag already authorized successfully cancels the session. A tag still
        /// verifying or failed is only logged.
        /// </summary>
        private TriggerCombo ConditionallyHandleRfidCardSwiped(RfidCardSwipedInternalEvent e)
        {
            // Swipes are not used for authorization under PlugAndCharge, and nothing is beeped or
            // logged.
            if (ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.PlugAndCharge)
                return null;

            if (!_evses.Where(ev => ev.State != EvseState.Faulted).Any())
            {
                _log.Warn("All evses are in faulted state.");
                return null;
            }

            // The beep and the diagnostic event happen for every swipe past the checks above,
            // including repeated ones.
            _drivers.Beeper.Beep(BeepingMode.Successful);

            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.USER_CARD_SWIPED, $"TagID: {e.IdTag}");

            // A tag starting with "#" is typed IdTag; any other tag is Local_IdTag.
            var authentication = new Authentication(e.IdTag.ToString().StartsWith("#", StringComparison.Ordinal) 
                                                        ? UserIdentificationType.IdTag
                                                        : UserIdentificationType.Local_IdTag)
                                 {
                                     IdTag           = e.IdTag,
                                     Status          = AuthenticationStatus.Verifying,
                                     EvseId          = e.EvseId
                                 };

            Authentication existingAuth = _authenticationList.GetByCardSerial(authentication.IdTag);

            // Swiping an accepted card again ends the session. Permitted from Waiting, Accepted or
            // Failed; in Idle the trigger is ignored.
            if (existingAuth != null && existingAuth.Status == AuthenticationStatus.Success)
            {
                return ConditionallyExecute(AuthTrigger.AuthorizationCancelled, () =>
                                                                                {
                                                                                    var firstSuccessful = _authenticationList.GetFirstSuccessful();

                                                                                    _authenticationList.Clear();
                                                                                    _internalEventQueue.Enqueue(
                                                                                                                new AuthenticationCancelledInternalEvent(
                                                                                                                                                         AuthenticationCancelledInternalEvent.CancellationCause.OnRfidCardSwipedAgain,
                                                                                                                                                         firstSuccessful?.UserIdentificationType,
                                                                                                                                                         firstSuccessful?.IdTag));
                                                                                    return new GuiTriggerCombo(GuiTrigger.AuthDeferred);
                                                                                });
            }

            if (existingAuth == null)
            {
                _authenticationList.Add(authentication);

                // The constructor's Local_IdTag is overridden by the initializer with the type
                // chosen above. The EVSE of the reader becomes the requested connector.
                var authorizationEventData = new AuthorizationEventData(authentication.IdTag,
                                                                        UserIdentificationType.Local_IdTag)
                                             {
                                                 UserIdentificationId = authentication.UserIdentificationId,
                                                 UserIdentificationType = authentication.UserIdentificationType,
                                                 ChargingReservationId = authentication.ChargingReservationId,
                                                 ConnectorId = authentication.EvseId
                                             };

                // Authorization runs off this thread so that event processing is not blocked while
                // it waits. The handler does not wait for it.
                _threadCreator.QueueOnThreadPool("Authorization",
                                                      () =>
                                                      {
                                                          // do authentication in separate thread
                                                          AuthorizationServiceFactory.GetService().Authorize(authorizationEventData);
                                                      });
            }
            else
            {
                _log.Warn("Authentication {0} is already in authentication list with status {1}", authentication.IdTag, existingAuth.Status);
            }

            return null;
        }

        /// <summary>
        /// Derives workflow triggers from connector reports. CHARGING_FINISHED takes precedence and
        /// returns to Idle. Otherwise only a change of the plug flag from in-vehicle to
        /// not-in-vehicle matters. Any other report returns null.
        /// </summary>
        private TriggerCombo HandleConnectorStatusChanged(ConnectorInternalEvent connectorInternalEvent)
        {
            TriggerCombo t = null;

            // The flag is updated before the checks, so the next event compares against this
            // report even when no trigger fires now.
            bool prevIsCableInCar = _isCableInCar;
            bool newIsCableInCar = connectorInternalEvent.Details.PlugConnectedIntoVehicle;
            _isCableInCar = newIsCableInCar;

            if (connectorInternalEvent.Details.State == ConnectorStateEnum.CHARGING_FINISHED)
            {
                t = ConditionallyExecute(AuthTrigger.ChargingFinished, () => new GuiTriggerCombo(GuiTrigger.CableDisconnectedResetable));
            }
            else if (prevIsCableInCar)
            {
                if (!newIsCableInCar)
                {
                    // In AuthorizationAccepted with no pending timer, unplugging completes a
                    // timeout that rang while the plug was in the vehicle, and the session is
                    // cancelled as a timeout. The timer id is also zero under PlugAndCharge, where
                    // no timer is started.
                    if (_workflowState.Value == AuthState.AuthorizationAccepted && _timerId == 0)
                        t = ConditionallyExecute(AuthTrigger.AuthorizationCancelled, () =>
                        {
                            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.AUTHENTICATION_FAILED, $"Authorization timed out after {ChargePointSettingsProvider.Settings.Authorization.AuthorizationTimeout} (hh:mm:ss)");
                            _authenticationList.Clear();
                            // Unlike the timer path, this cancellation event carries no
                            // identification type or tag.
                            _internalEventQueue.Enqueue(
                                new AuthenticationCancelledInternalEvent(AuthenticationCancelledInternalEvent.CancellationCause.OnTimeout));
                            return new GuiTriggerCombo(GuiTrigger.AuthTimedOut);
                        });
                    else
                        t = ConditionallyExecute(AuthTrigger.CableDisconnected, () => new GuiTriggerCombo(GuiTrigger.CableDisconnectedResetable));
                }
            }

            return t;
        }
    }
}
