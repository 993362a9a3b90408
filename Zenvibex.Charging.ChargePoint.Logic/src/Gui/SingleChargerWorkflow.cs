/*
 * Drives the charge point's GUI screens as a hierarchical Stateless state machine over
 * ChargerState, moved by GuiTrigger values. The constructor keeps the state in a WorkflowState and
 * wires the machine to read and write it there, then ConfigureWorkflow declares the states, their
 * substates, guards and transitions. Callers move it only through ApplyTrigger, which fires under
 * a lock and turns a rejected trigger into ForbiddenTrigger. Many states fire GuiTrigger.None from
 * their entry action, so one external trigger can cascade through several states, each branch
 * chosen from ChargePointSettingsProvider settings or from live charger status read through
 * IGuiWorkflowFocus.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;

using Stateless;

using StatelessExtension;

using System;

using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    internal class SingleChargerWorkflow : IGuiWorkflow
    {
        /// <summary>
        /// The machine starts on the Available screen and leaves it through CablePlugged.
        /// </summary>
        private const ChargerState StartingState = ChargerState.Available;

        /// <summary>
        /// Live status source; guards read it at the moment a trigger fires, so the same trigger
        /// can lead to different screens as the charger status changes.
        /// </summary>
        private readonly IGuiWorkflowFocus _workflowFocus;

        /// <summary>
        /// The state machine keeps no state of its own; it reads and writes this store through the
        /// two lambdas passed in the constructor.
        /// </summary>
        private readonly WorkflowState<ChargerState> _currentState;

        /// <summary>
        /// Static, so one logger is shared by every instance; it writes the transition lines in
        /// ApplyTrigger.
        /// </summary>
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly StateMachine<ChargerState, GuiTrigger> _workflow;

        public ChargerState CurrentState => _currentState.Value;

        /// <summary>
        /// Serializes Fire across callers. A C# lock is reentrant on the same thread, which matters
        /// because entry actions call ApplyTrigger again while the outer call still holds it.
        /// </summary>
        private readonly object _workflowLock = new object();

        /// <summary>
        /// The focus is stored as given and only dereferenced by guards when a trigger fires.
        /// </summary>
        public SingleChargerWorkflow(IGuiWorkflowFocus workflowFocus)
        {
            _workflowFocus = workflowFocus;

            _currentState = new WorkflowState<ChargerState>(StartingState, _log);

            // External state storage: Stateless gets the state through the first lambda and sets
            // it through the second, so CurrentState reports whatever the machine last set.
            _workflow = new StateMachine<ChargerState, GuiTrigger>(
                () => _currentState.Value,
                s => _currentState.Value = s);
            
            // Must run before any trigger is applied; without configuration the machine would
            // reject triggers as unhandled.
            ConfigureWorkflow();
        }

        private void ConfigureWorkflow()
        {
            // Available goes to Faulted when the focus reports a fault at the moment the cable is
            // plugged, otherwise to Preparing, whose entry action continues the routing.
            _workflow.Configure(ChargerState.Available)
                     .PermitIfElse(GuiTrigger.CablePlugged, IsInFault, ChargerState.Faulted, ChargerState.Preparing);

            // Preparing is the root of the session hierarchy: substates that do not handle
            // ToSoftWarning, ToFaulted, ChargingStarted, StartCancelTimer or
            // ChargerRemoteUnplugged themselves inherit these rules. On entry it fires None and
            // goes to Starting under plug-and-charge settings, otherwise to Authenticating.
            _workflow.Configure(ChargerState.Preparing)
                     .OnEntry(GoToSubstate)
                     .PermitIfElse(GuiTrigger.None, IsAuthorized, ChargerState.Starting, ChargerState.Authenticating)
                     .Permit(GuiTrigger.ToSoftWarning, ChargerState.SoftWarning)
                     .Permit(GuiTrigger.ChargingStarted, ChargerState.Charging)
                     .Permit(GuiTrigger.ToFaulted, ChargerState.Faulted)
                     .Ignore(GuiTrigger.ChargerRemoteUnplugged)
                     .Permit(GuiTrigger.StartCancelTimer, ChargerState.Finishing);

            // Finishing has no transitions of its own, so every trigger it accepts is resolved by
            // Preparing.
            _workflow.Configure(ChargerState.Finishing)
                     .SubstateOf(ChargerState.Preparing);

            // Entering Authenticating fires None and lands in Authenticated; from there
            // AuthenticationSkipped and UserAuthorized, inherited from this state, lead on to
            // Starting or Authorized.
            _workflow.Configure(ChargerState.Authenticating)
                     .SubstateOf(ChargerState.Preparing)
                     .OnEntry(GoToSubstate)
                     .OnEntry(CancelAuthentication)
                     .Permit(GuiTrigger.None, ChargerState.Authenticated)
                     .Permit(GuiTrigger.AuthenticationSkipped, ChargerState.Starting)
                     .Permit(GuiTrigger.UserAuthorized, ChargerState.Authorized);

            // These triggers are accepted without a state change; ApplyTrigger still reports them
            // as Applied, not Ignored, because Fire returns normally for ignored triggers.
            _workflow.Configure(ChargerState.Authenticated)
                     .SubstateOf(ChargerState.Authenticating)
                     .Ignore(GuiTrigger.ToInvalidCard)
                     .Ignore(GuiTrigger.ToInvalidWithCar)
                     .Ignore(GuiTrigger.ToNewUserWarning)
                     .Ignore(GuiTrigger.PrepaymentKeyAccepted)
                     .Ignore(GuiTrigger.ToBlockedCard)
                     .Ignore(GuiTrigger.AuthorizationChanged)
                     .Ignore(GuiTrigger.ChargerUnplugged);

            // Authorized fires None on entry: Pricing when prices are enabled, otherwise Starting.
            // Starting in turn fires None and picks Charging when the focus already reports
            // charging, else WaitingForCharging when the cable is in the car, else
            // WaitingForCable; its cable triggers then move between those two waiting screens.
            // AuthorizationChanged re-checks plug-and-charge and drops back to Authenticating when
            // it no longer holds.
            _workflow.Configure(ChargerState.Authorized)
                .SubstateOf(ChargerState.Preparing)
                .OnEntry(GoToSubstate)
                .Permit(GuiTrigger.ChargerStopped, ChargerState.ChargingStopped)
                .Permit(GuiTrigger.ChargerStoppedRemotely, ChargerState.ChargingStopped)
                .PermitIfElse(GuiTrigger.AuthorizationChanged, IsAuthorized, ChargerState.Authorized, ChargerState.Authenticating)
                .PermitIfElse(GuiTrigger.None, ShouldShowPricing, ChargerState.Pricing, ChargerState.Starting);
            
            // Pricing inherits Authorized's stop and authorization triggers and moves on to
            // Starting only on ScreenTimedOut. WaitingForCable, configured next, accepts
            // AuthDeferred only without plug-and-charge; with it the guard fails, Fire throws and
            // ApplyTrigger returns ForbiddenTrigger.
            _workflow.Configure(ChargerState.Pricing)
                    .SubstateOf(ChargerState.Authorized)
                    .Permit(GuiTrigger.ScreenTimedOut, ChargerState.Starting);

            // State 1: User is valid & not charging
            _workflow.Configure(ChargerState.Starting)
                     .SubstateOf(ChargerState.Authorized)
                     .OnEntry(GoToSubstate)
                     .PermitDynamic(GuiTrigger.None, () => !IsCharging() ? (IsCablePluggedInCar() ? ChargerState.WaitingForCharging : ChargerState.WaitingForCable) : ChargerState.Charging)
                     .Permit(GuiTrigger.ChargerUnplugged, ChargerState.WaitingForCable)
                     .Permit(GuiTrigger.ChargerRemoteUnplugged, ChargerState.WaitingForCable)
                     .PermitReentry(GuiTrigger.ChargerPlugged)
                     .Permit(GuiTrigger.ChargingStarted, ChargerState.Charging)
                     .PermitIfElse(GuiTrigger.AuthorizationChanged, IsAuthorized, ChargerState.WaitingForCable, ChargerState.Authenticating)
                     .Permit(GuiTrigger.CableUnpluggedFromCar, ChargerState.WaitingForCable)
                     .Permit(GuiTrigger.CablePluggedInCar, ChargerState.WaitingForCharging)
                     .Permit(GuiTrigger.ToNewUserWarning, ChargerState.Authenticating);

            // State 1.1: Cable is not plugged in vehicle
            _workflow.Configure(ChargerState.WaitingForCable)
                .SubstateOf(ChargerState.Starting)
                .PermitIf(GuiTrigger.AuthDeferred, ChargerState.Authenticating, () => !IsPlugAndCharge(), "Requires Auth");

            // State 1.2: Cable is plugged in vehicle
            _workflow.Configure(ChargerState.WaitingForCharging)
                     .SubstateOf(ChargerState.Starting);

            // State 2: User is valid & charging
            _workflow.Configure(ChargerState.Charging)
                     .SubstateOf(ChargerState.Preparing)
                     .OnEntry(GoToSubstate)
                     .PermitIfElse(GuiTrigger.None, IsPublic, ChargerState.ChargingChargerFacing, ChargerState.ChargingVehicleFacing)
                     .Permit(GuiTrigger.ShowDepartureSelection, ChargerState.ChargingDepartureSelection)
                     .Permit(GuiTrigger.ToPrepaymentPayPal, ChargerState.ChargingPrepaymentPayPal)
                     .Permit(GuiTrigger.ChargerStopped, ChargerState.ChargingStopped)
                     .Permit(GuiTrigger.ChargerStoppedRemotely, ChargerState.ChargingStopped)
                     .Permit(GuiTrigger.ChargerUnplugged, ChargerState.ChargingStopped)
                     .Permit(GuiTrigger.ChargerRemoteUnplugged, ChargerState.ChargingStopped)
                     .Permit(GuiTrigger.ChargerSuspendedEv, ChargerState.ChargingOverview)
                     .Permit(GuiTrigger.ChargerResumed, ChargerState.ChargingOverview)
                     .Permit(GuiTrigger.ChargerSuspendedEvse, ChargerState.ChargingOverview)
                     .Permit(GuiTrigger.ToPlugged, ChargerState.Plugged);

            // Charging itself sends stops and unplugs to ChargingStopped, suspend and resume to
            // ChargingOverview, and ToPlugged to Plugged, for all its substates. Its entry fires
            // None and picks ChargingChargerFacing for the PUBLIC flavour, otherwise this state.
            // Both facing states fire None again. Example: departure setting on and no departure
            // chosen yet gives the departure screen, otherwise ChargingCommercials.
            _workflow.Configure(ChargerState.ChargingVehicleFacing)
                     .SubstateOf(ChargerState.Charging)
                     .OnEntry(GoToSubstate)
                     .PermitIfElse(GuiTrigger.None, ShouldShowDepartureOnStarted, ChargerState.ChargingDepartureVehicleFacing, ChargerState.ChargingCommercials);

            // Setting a departure re-enters this screen, cancelling is swallowed, and
            // ChargerCommercialsSetDeparture continues to ChargingCommercials.
            _workflow.Configure(ChargerState.ChargingDepartureVehicleFacing)
                     .SubstateOf(ChargerState.Charging)
                     .PermitReentry(GuiTrigger.ChargerSetDeparture)
                     .Ignore(GuiTrigger.ChargerCancelSetDeparture)
                     .Permit(GuiTrigger.ChargerCommercialsSetDeparture, ChargerState.ChargingCommercials);

            // Same routing as ChargingVehicleFacing; only the departure substate reached differs,
            // so each flavour can show its own screen.
            _workflow.Configure(ChargerState.ChargingChargerFacing)
                     .SubstateOf(ChargerState.Charging)
                     .OnEntry(GoToSubstate)
                     .PermitIfElse(GuiTrigger.None, ShouldShowDepartureOnStarted, ChargerState.ChargingDepartureChargerFacing, ChargerState.ChargingCommercials);

            // Mirrors ChargingDepartureVehicleFacing for the charger-facing flavour.
            _workflow.Configure(ChargerState.ChargingDepartureChargerFacing)
                     .SubstateOf(ChargerState.Charging)
                     .PermitReentry(GuiTrigger.ChargerSetDeparture)
                     .Ignore(GuiTrigger.ChargerCancelSetDeparture)
                     .Permit(GuiTrigger.ChargerCommercialsSetDeparture, ChargerState.ChargingCommercials);

            // Fires None on entry: ChargingCommercialsShown if commercials are enabled, else
            // straight to ChargingOverview. ChargerCommercialsResult, which
            // ChargingCommercialsShown inherits, ends the commercial and opens the overview.
            _workflow.Configure(ChargerState.ChargingCommercials)
                     .SubstateOf(ChargerState.Charging)
                     .OnEntry(GoToSubstate)
                     .PermitIfElse(GuiTrigger.None, ShouldShowCommercials, ChargerState.ChargingCommercialsShown, ChargerState.ChargingOverview)
                     .Permit(GuiTrigger.ChargerCommercialsResult, ChargerState.ChargingOverview);

            // No own transitions; triggers resolve through ChargingCommercials and then Charging.
            _workflow.Configure(ChargerState.ChargingCommercialsShown)
                     .SubstateOf(ChargerState.ChargingCommercials);

            // The overview inherits Charging's stop, unplug and suspend handling; both setting and
            // cancelling a departure open ChargingDeparture.
            _workflow.Configure(ChargerState.ChargingOverview)
                     .SubstateOf(ChargerState.Charging)
                     .Permit(GuiTrigger.ChargerSetDeparture, ChargerState.ChargingDeparture)
                     .Permit(GuiTrigger.ChargerCancelSetDeparture, ChargerState.ChargingDeparture);

            // Every departure trigger re-enters this state instead of leaving it, so repeated
            // edits keep the user on this screen.
            _workflow.Configure(ChargerState.ChargingDeparture)
                     .SubstateOf(ChargerState.Charging)
                     .PermitReentry(GuiTrigger.ChargerSetDeparture)
                     .PermitReentry(GuiTrigger.ChargerCancelSetDeparture)
                     .PermitReentry(GuiTrigger.ChargerCommercialsSetDeparture);

            // Reached through Charging's ShowDepartureSelection. Confirming a departure returns to
            // the overview, cancelling is swallowed, and ChargerCommercialsSetDeparture opens
            // ChargingDeparture.
            _workflow.Configure(ChargerState.ChargingDepartureSelection)
                     .SubstateOf(ChargerState.Charging)
                     .Permit(GuiTrigger.ChargerSetDeparture, ChargerState.ChargingOverview)
                     .Ignore(GuiTrigger.ChargerCancelSetDeparture)
                     .Permit(GuiTrigger.ChargerCommercialsSetDeparture, ChargerState.ChargingDeparture);

            // Accepting a key or a payment leads to ChargingPrepaymentAccepted, PayPal switches to
            // its own screen, a timeout falls back to the overview, and ToInvalidCard is swallowed
            // so a bad card leaves this screen in place.
            _workflow.Configure(ChargerState.ChargingPrepayment)
                     .SubstateOf(ChargerState.Charging)
                     .Permit(GuiTrigger.PrepaymentKeyAccepted, ChargerState.ChargingPrepaymentAccepted)
                     .Permit(GuiTrigger.PrepaymentPaymentAccepted, ChargerState.ChargingPrepaymentAccepted)
                     .Permit(GuiTrigger.ToPrepaymentPayPal, ChargerState.ChargingPrepaymentPayPal)
                     .Permit(GuiTrigger.PrepaymentTimedOut, ChargerState.ChargingOverview)
                     .Ignore(GuiTrigger.ToInvalidCard);

            // Only PrepaymentTimedOut leaves this confirmation screen, back to ChargingOverview;
            // other triggers fall through to Charging.
            _workflow.Configure(ChargerState.ChargingPrepaymentAccepted)
                     .SubstateOf(ChargerState.Charging)
                     .Permit(GuiTrigger.PrepaymentTimedOut, ChargerState.ChargingOverview);

            // Entered from Charging or ChargingPrepayment via ToPrepaymentPayPal; PayPal
            // acceptance returns to the overview.
            _workflow.Configure(ChargerState.ChargingPrepaymentPayPal)
                     .SubstateOf(ChargerState.Charging)
                     .Permit(GuiTrigger.PrepaymentKeyPayPalAccepted, ChargerState.ChargingOverview);

            // Plugging parents the screens shown after charging ends. PluggingTimedOut goes to
            // Starting when plug-and-charge is configured, otherwise to Authenticating.
            _workflow.Configure(ChargerState.Plugging)
                .SubstateOf(ChargerState.Preparing)
                .PermitIfElse(GuiTrigger.PluggingTimedOut, IsPlugAndCharge, ChargerState.Starting, ChargerState.Authenticating)
                .Permit(GuiTrigger.UserAuthorized, ChargerState.Authorized);

            // ChargerStopped is accepted without effect instead of being rejected as unhandled. On
            // ScreenTimedOut the live cable status decides: cable still in the car gives
            // PlugPersistentlyPlugged, otherwise PlugEvConnectionLost. An unplug goes straight to
            // PlugEvConnectionLost.
            _workflow.Configure(ChargerState.Plugged)
                .SubstateOf(ChargerState.Plugging)
                .Ignore(GuiTrigger.ChargerStopped)
                .PermitIfElse(GuiTrigger.ScreenTimedOut, IsCablePluggedInCar, ChargerState.PlugPersistentlyPlugged, ChargerState.PlugEvConnectionLost)
                .Permit(GuiTrigger.ChargerUnplugged, ChargerState.PlugEvConnectionLost)
                .Permit(GuiTrigger.ChargerRemoteUnplugged, ChargerState.PlugEvConnectionLost);

            // Cable events are swallowed here until PlugCheckTimedOut. The cable status is then
            // read at that moment to choose between the two end screens.
            _workflow.Configure(ChargerState.ChargingStopped)
                .SubstateOf(ChargerState.Plugging)
                .Ignore(GuiTrigger.ChargerUnplugged)
                .Ignore(GuiTrigger.ChargerRemoteUnplugged)
                .Ignore(GuiTrigger.ChargerPlugged)
                .PermitIfElse(GuiTrigger.PlugCheckTimedOut, IsCablePluggedInCar, ChargerState.PlugPersistentlyPlugged, ChargerState.PlugEvConnectionLost);

            // Any further cable event, plugging included, counts as a lost connection.
            // ChargerStoppedRemotely is accepted so it is not rejected as unhandled, and
            // ResetScreenSaver ends the session at Available.
            _workflow.Configure(ChargerState.PlugPersistentlyPlugged)
                .SubstateOf(ChargerState.Plugging)
                .Permit(GuiTrigger.ChargerUnplugged, ChargerState.PlugEvConnectionLost)
                .Permit(GuiTrigger.ChargerRemoteUnplugged, ChargerState.PlugEvConnectionLost)
                .Permit(GuiTrigger.ChargerPlugged, ChargerState.PlugEvConnectionLost)
                .Ignore(GuiTrigger.ChargerStoppedRemotely)
                .Permit(GuiTrigger.ResetScreenSaver, ChargerState.Available);
                
            // End screen of a session: cable events no longer change anything and only
            // ResetScreenSaver leaves, to Available. SubstateOf placed last in the chain has the
            // same effect as placing it first.
            _workflow.Configure(ChargerState.PlugEvConnectionLost)
                .Ignore(GuiTrigger.ChargerUnplugged)
                .Ignore(GuiTrigger.ChargerRemoteUnplugged)
                .Ignore(GuiTrigger.ChargerPlugged)
                .Permit(GuiTrigger.ResetScreenSaver, ChargerState.Available)
                .SubstateOf(ChargerState.Plugging);

            // SoftWarning sits outside Preparing, so none of Preparing's rules apply here. An
            // unplug restarts routing through Preparing, and AckFinished returns to Available.
            _workflow.Configure(ChargerState.SoftWarning)
                    .Permit(GuiTrigger.ChargerUnplugged, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargerRemoteUnplugged, ChargerState.Preparing)
                    .Permit(GuiTrigger.ToFaulted, ChargerState.Faulted)
                    .Permit(GuiTrigger.AckFinished, ChargerState.Available);

            // Faulted is also top-level. Any charging or cable event moves to Preparing, whose
            // entry action re-routes from the current settings and status to the screen that fits
            // the charger now.
            _workflow.Configure(ChargerState.Faulted)
                    .Permit(GuiTrigger.ChargerUnplugged, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargerPlugged, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargerRemoteUnplugged, ChargerState.Preparing)
                    .Permit(GuiTrigger.ToSoftWarning, ChargerState.SoftWarning)
                    .Permit(GuiTrigger.ChargerStopped, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargerSuspendedEv, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargingStarted, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargerStoppedRemotely, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargerResumed, ChargerState.Preparing)
                    .Permit(GuiTrigger.ChargerSuspendedEvse, ChargerState.Preparing);
        }

        /// <summary>
        /// Delegate to change state to a substate
        /// </summary>
        private void GoToSubstate()
        {
            // Fires None from inside an entry action while the calling ApplyTrigger still holds
            // the lock. The result is discarded, so a failed hop leaves the machine in the state
            // just entered while the outer call still reports Applied.
            ApplyTrigger(GuiTrigger.None);
        }

        /// <summary>
        /// Entry action of the authentication state
        /// </summary>
        private static void CancelAuthentication()
        {
        }

        /// <summary>
        /// Checks should public GUI should be displayed
        /// </summary>
        /// <returns>true if public GUI should be displayed; otherwise false</returns>
        private static bool IsPublic()
        {
            // The settings are consulted each time the guard runs, not cached here; true selects
            // ChargingChargerFacing in Charging's routing.
            return ChargePointSettingsProvider.Settings.Gui.GuiFlavour == GuiFlavour.PUBLIC;
        }

        /// <summary>
        /// Checks should displaying of charging pricing should be shown
        /// </summary>
        /// <returns>true if pricing should be shown; otherwise false</returns>
        private static bool ShouldShowPricing()
        {
            // Used by Authorized's None routing: true shows Pricing first, false goes straight to
            // Starting.
            return ChargePointSettingsProvider.Settings.Gui.EnableDisplayingPrices;
        }

        /// <summary>
        /// Checks should displaying of commercials should be shown
        /// </summary>
        /// <returns>true if commercials should be shown; otherwise false</returns>
        private static bool ShouldShowCommercials()
        {
            // Used by ChargingCommercials' routing: true gives ChargingCommercialsShown, false
            // gives ChargingOverview.
            return ChargePointSettingsProvider.Settings.Gui.EnableCommercials;
        }

        /// <summary>
        /// Checks should displaying of departure time on start should be shown
        /// </summary>
        /// <returns>true if departure time on start should be shown; otherwise false</returns>
        private bool ShouldShowDepartureOnStarted()
        {
            // Both must hold. Example: the setting is enabled but IsDepartureSelected is true, so
            // this returns false and the facing state skips to ChargingCommercials.
            return ChargePointSettingsProvider.Settings.Gui.EnableSettingDepartureTime &&
                   !_workflowFocus.IsDepartureSelected;
        }

        /// <summary>
        /// Checks whether charging is allowed without authentication
        /// </summary>
        /// <returns>true if no authentication is needed; otherwise false</returns>
        private static bool IsAuthorized()
        {
            // Plug-and-charge counts as authorized: Preparing skips Authenticating, and
            // AuthorizationChanged keeps the user on the authorized branch.
            return ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.PlugAndCharge;
        }

        /// <summary>
        /// Checks is plug and charge mode enabled
        /// </summary>
        /// <returns>true if plug and charge mode is selected; otherwise false</returns>
        private static bool IsPlugAndCharge()
        {
            // Uses the same check as IsAuthorized: plug-and-charge needs no authorization.
            return ChargePointSettingsProvider.Settings.Authorization.Type == AuthorizationType.PlugAndCharge;
        }

        /// <summary>
        /// Checks if charging is preformed
        /// </summary>
        /// <returns>true if charging; otherwise false</returns>
        private bool IsCharging()
        {
            // Read live at guard time; Starting's dynamic routing uses it to jump straight to
            // Charging.
            return _workflowFocus.IsCharging;
        }

        /// <summary>
        /// Checks if cable is plugged in vehicle
        /// </summary>
        /// <returns>true if cable is plugged in vehicle; otherwise false</returns>
        private bool IsCablePluggedInCar()
        {
            // Chooses WaitingForCharging over WaitingForCable in Starting, and
            // PlugPersistentlyPlugged over PlugEvConnectionLost on the plug timeouts.
            return _workflowFocus.IsCablePluggedInCar;
        }

        /// <summary>
        /// Checks if charger is in fault state
        /// </summary>
        /// <returns>true charger is in fault state; otherwise false</returns>
        private bool IsInFault()
        {
            // Consulted only by Available's CablePlugged guard; later faults go through the
            // ToFaulted trigger.
            return _workflowFocus.IsInFault;
        }
        
        /// <summary>
        /// Returns Ignored only for KeepAliveUpdate and Applied whenever Fire returns normally. It
        /// returns ForbiddenTrigger when Fire, a guard or an entry action throws, for example for a
        /// trigger that neither the current state nor its ancestors handle.
        /// </summary>
        public TransitionResult ApplyTrigger(GuiTrigger trigger)
        {
            try
            {
                lock (_workflowLock)
                {
                    // Filtered before Fire, so keep-alives never change state or write a log line.
                    if (trigger == GuiTrigger.KeepAliveUpdate)
                    {
                        return TransitionResult.Ignored;
                    }

                    // Captured before Fire because entry actions may cascade through several
                    // states before Fire returns.
                    var startingState = _workflow.State;

                    // Stateless throws for a trigger with no matching rule and for a PermitIf
                    // whose guard is false; the catch below maps both cases to ForbiddenTrigger.
                    _workflow.Fire(trigger);

                    // Nested GoToSubstate calls log before this line, so a cascade is logged
                    // innermost-first, and this line shows the state where the whole cascade
                    // ended.
                    _log.Info("{0} --[{1}]--> {2}", startingState, trigger, _workflow.State);

                    return TransitionResult.Applied;
                }
            }
            catch
            {
                // For a rejected trigger the logged state is the unchanged starting state.
                _log.Warn("{0} --[{1}]--X INVALID TRANSITION", _workflow.State, trigger);
                return TransitionResult.ForbiddenTrigger;
            }
        }

        public string GetWorkflowGraph()
        {
            // Renders the configured states, substates and transitions as Graphviz DOT text, which
            // lets you inspect the hierarchy without running triggers.
            return Stateless.Graph.UmlDotGraph.Format(_workflow.GetInfo());
        }
    }
}
