/*
 * Drives the charger screen flow as a hierarchical Stateless state machine that starts at
 * PluggedCable and keeps its current state in a WorkflowState holder rather than inside the
 * machine. The constructor wires the state storage and configures every transition before any
 * trigger can be applied. Callers push GuiTrigger values through ApplyTrigger, which fires them
 * under a lock and turns any exception into ForbiddenTrigger. A trigger that a state does not
 * handle is looked up in its superstates, so the Idle and Authentication permits reach every state
 * nested under them. Entering Authorized or Online fires Proceed at once, so a single trigger can
 * cascade down to Charging or WaitCarConnection.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Stateless.Graph;
using Stateless;
using Stateless.Reflection;
using StatelessExtension;
using System;
using System.Collections.Concurrent;
using Zenvibex.Charging.ChargePoint.Settings;


namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    /// <summary>
    /// GUI workflow controller
    /// </summary>
    internal class MultiChargerWorkflow : IGuiWorkflow
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Serializes ApplyTrigger so that reading the previous state, firing and logging happen as
        /// one step across threads; C# locks are reentrant, so entry actions that call ApplyTrigger
        /// again on the same thread do not deadlock.
        /// </summary>
        private readonly object _workflowLock = new object();

        /// <summary>
        /// The state the workflow starts in.
        /// </summary>
        private const ChargerState StartingState = ChargerState.PluggedCable;

        /// <summary>
        /// Supplies IsCablePluggedInCar, the guard read when Online handles Proceed to choose
        /// between Charging and WaitCarConnection.
        /// </summary>
        private readonly IGuiWorkflowFocus _workflowFocus;

        /// <summary>
        /// The current state
        /// </summary>
        private readonly WorkflowState<ChargerState> _currentState;

        /// <summary>
        /// The workflow triggered by events.
        /// </summary>
        private readonly StateMachine<ChargerState, GuiTrigger> _workflow;

        /// <summary>
        /// Reads the holder that the state machine's accessor and mutator share, so it reflects
        /// each transition as soon as Stateless stores it.
        /// </summary>
        public ChargerState CurrentState
        {
            get { return _currentState.Value; }
        }

        public MultiChargerWorkflow(IGuiWorkflowFocus workflowFocus)
        {
            _workflowFocus = workflowFocus;
            _currentState = new WorkflowState<ChargerState>(StartingState, _log);
            // Stateless reads and writes the state only through these two lambdas, so
            // _currentState is the single place the value lives.
            _workflow = new StateMachine<ChargerState, GuiTrigger>(() => _currentState.Value,
                s =>{ _currentState.Value = s; });
            // Runs before the object is handed out, because a state without configuration accepts
            // no trigger and every Fire on it would throw.
            ConfigureWorkflow();
        }

        /// <summary>
        ///     Configures the workflow.
        /// See also: https://github.com/dotnet-state-machine/stateless
        /// https://github.com/dotnet-state-machine/stateless/blob/dev/example/ChargingStation/ChargingStation.cs
        /// </summary>
        private void ConfigureWorkflow()
        {
            // PluggedCable is not nested under Idle, so only Start and LidOpen are accepted here;
            // any other trigger makes Fire throw and ApplyTrigger returns ForbiddenTrigger.
            _workflow.Configure(ChargerState.PluggedCable)
                .Permit(GuiTrigger.Start, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.LidOpen, ChargerState.InEmergency);

            // Stateless throws on Fire when a trigger is both permitted and ignored in one state,
            // so DetectPowerBank is only ignored here: PowerBankCheck has no transition out.
            _workflow.Configure(ChargerState.Idle)
                .Permit(GuiTrigger.DetectCar, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.DetectVentilation, ChargerState.VentilationRequired)
                .Permit(GuiTrigger.FinishCleanUp, ChargerState.CleanUp)
                .Permit(GuiTrigger.FinishCleanUpUnplugged, ChargerState.CleanUp)
                .Permit(GuiTrigger.Authenticate, ChargerState.CheckingAuthentication)
                .Permit(GuiTrigger.DetectCable, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.DetectSocket, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.DetectCableCar, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.LidOpen, ChargerState.InEmergency)
                .Ignore(GuiTrigger.DetectPowerBank)
                .Ignore(GuiTrigger.DetectStop);

            // Adds no triggers of its own and relies entirely on Idle's permits.
            _workflow.Configure(ChargerState.VentilationRequired)
                .SubstateOf(ChargerState.Idle);

            // Every state nested in Authentication, including the Finishing and CleanUp chain,
            // inherits these permits plus Idle's; for example LidOpen in CleanUp passes through
            // CleanUp, Finishing and Authentication to Idle and leads to InEmergency.
            _workflow.Configure(ChargerState.Authentication)
                .SubstateOf(ChargerState.Idle)
                .OnEntry(CancelAuthentication)
                .Permit(GuiTrigger.StartCharging, ChargerState.Online)
                .Permit(GuiTrigger.Stop, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.AuthorizationAccepted, ChargerState.Authorized)
                .Permit(GuiTrigger.CarDisconnected, ChargerState.Authorized)
                .Permit(GuiTrigger.CarConnected, ChargerState.Authorized)
                .Permit(GuiTrigger.AuthenticationTimeout, ChargerState.AuthenticationTimedOut)
                .Permit(GuiTrigger.Authenticated, ChargerState.Authorized)
                .Ignore(GuiTrigger.AuthenticationServiceError)
                .Ignore(GuiTrigger.AuthenticationFailed)
                .Ignore(GuiTrigger.AuthenticationStarted);

            // PowerAvailableCheck is the target of Start, the Detect triggers, Stop and several
            // timeouts, so it serves as the common return point; Resume is accepted here as a
            // reentry that keeps the same state.
            _workflow.Configure(ChargerState.PowerAvailableCheck)
                .SubstateOf(ChargerState.Authentication)
                .PermitReentry(GuiTrigger.Resume);

            _workflow.Configure(ChargerState.CheckingAuthentication)
                .SubstateOf(ChargerState.Authentication)
                .Permit(GuiTrigger.AuthenticationServiceTimeout, ChargerState.PowerAvailableCheck);

            // Its own AuthenticationStarted handler takes precedence over the Ignore inherited
            // from Authentication, so here that trigger moves to AuthenticatingCard.
            _workflow.Configure(ChargerState.WaitingCardAuthentication)
                .SubstateOf(ChargerState.Authentication)
                .Permit(GuiTrigger.AuthenticationStarted, ChargerState.AuthenticatingCard)
                .Permit(GuiTrigger.CardNotWorking, ChargerState.AuthenticatingCard)
                .Ignore(GuiTrigger.AuthenticationServiceError);

            _workflow.Configure(ChargerState.AuthenticatingCard)
                .SubstateOf(ChargerState.Authentication);

            // AuthenticationTimeout from any Authentication substate lands here, and
            // AuthenticationTimeoutExpired then leads back to PowerAvailableCheck.
            _workflow.Configure(ChargerState.AuthenticationTimedOut)
                .SubstateOf(ChargerState.Authentication)
                .Permit(GuiTrigger.AuthenticationTimeoutExpired, ChargerState.PowerAvailableCheck);

            // Example: CarConnected in CheckingAuthentication enters Authorized, GoToSubstate
            // fires Proceed, which Authorized maps to Online, and Online's own entry fires Proceed
            // once more.
            _workflow.Configure(ChargerState.Authorized)
                .SubstateOf(ChargerState.Idle)
                .OnEntry(GoToSubstate)
                .PermitIfElse(GuiTrigger.EnoughPowerAvailable,
                              IsAuthorized,
                              ChargerState.Authorized,
                              ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.Proceed, ChargerState.Online);

            // Online's own Proceed handler wins over the one inherited from Authorized, so the
            // second Proceed goes to Charging or WaitCarConnection instead of back to Online. Both
            // of those inherit these permits, so CarDisconnected in Charging leads to
            // WaitCarConnection and CarConnected in WaitCarConnection leads to Charging.
            _workflow.Configure(ChargerState.Online)
                .SubstateOf(ChargerState.Authorized)
                .OnEntry(GoToSubstate)
                .PermitIfElse(GuiTrigger.Proceed,
                              IsCablePluggedInCar,
                              ChargerState.Charging,
                              ChargerState.WaitCarConnection)
                .Permit(GuiTrigger.Stop, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.Resume, ChargerState.Charging)
                .PermitIf(GuiTrigger.EnoughPowerAvailable, ChargerState.WaitCarConnection, IsAuthorized)
                .Permit(GuiTrigger.DetectVentilation, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.CarDisconnected, ChargerState.WaitCarConnection)
                .Permit(GuiTrigger.CarConnected, ChargerState.Charging)
                .Permit(GuiTrigger.AuthenticationFailed, ChargerState.PowerAvailableCheck);

            // Only this substate handles WaitCarConnectionTimeout; in Charging no state up the
            // chain handles it, so it is forbidden there.
            _workflow.Configure(ChargerState.WaitCarConnection)
                .SubstateOf(ChargerState.Online)
                .Permit(GuiTrigger.WaitCarConnectionTimeout, ChargerState.PowerAvailableCheck);

            _workflow.Configure(ChargerState.Charging)
                .SubstateOf(ChargerState.Online);

            _workflow.Configure(ChargerState.Finishing)
                .SubstateOf(ChargerState.Authentication);

            // Stop here goes to CleanUpStopping and overrides Authentication's Stop; in
            // CleanUpStopping, Stop falls back to Authentication and leads to PowerAvailableCheck.
            _workflow.Configure(ChargerState.CleanUp)
                .SubstateOf(ChargerState.Finishing)
                .Permit(GuiTrigger.CleanUpTimeout, ChargerState.PowerAvailableCheck)
                .Permit(GuiTrigger.Stop, ChargerState.CleanUpStopping);

            _workflow.Configure(ChargerState.CleanUpStopping)
                .SubstateOf(ChargerState.Finishing)
                .Permit(GuiTrigger.CleanUpTimeout, ChargerState.PowerAvailableCheck);
        }

        /// <summary>
        /// Entry action of Authorized and Online that pushes the machine one level deeper straight
        /// away; the nested ApplyTrigger call logs that step itself.
        /// </summary>
        private void GoToSubstate()
        {
            ApplyTrigger(GuiTrigger.Proceed);
        }

        private static void CancelAuthentication()
        {
        }

        /// <summary>
        /// Reads the settings provider on every evaluation, so a settings change affects the next
        /// guarded EnoughPowerAvailable without rebuilding the workflow.
        /// </summary>
        private static bool IsAuthorized()
        {
            return ChargePointSettingsProvider.Settings.Authorization.Type ==
                   AuthorizationType.ChargerController;
        }

        private bool IsCablePluggedInCar()
        {
            return _workflowFocus.IsCablePluggedInCar;
        }
        public TransitionResult ApplyTrigger(GuiTrigger trigger)
        {
            TransitionResult result;
            try
            {
                lock (_workflowLock)
                {
                    // Captured before Fire so the log line can show the source state next to the
                    // resulting one.
                    ChargerState prev = _workflow.State;
                    _workflow.Fire(trigger);
                    _log.Info("{0} --[{1}]--> {2}", prev, trigger, _workflow.State);
                    result = TransitionResult.Applied;
                }
            }
            catch
            {
                // Any exception from Fire, including an unhandled trigger or a throwing guard or
                // entry action, is reported as ForbiddenTrigger; the state keeps whatever value
                // the mutator last stored.
                _log.Warn("{0} --[{1}]--X INVALID TRANSITION", _workflow.State, trigger);
                result = TransitionResult.ForbiddenTrigger;
            }
            return result;
        }

        public string GetWorkflowGraph()
        {
            // Builds Graphviz DOT text from the reflection info Stateless keeps about the
            // configured states and transitions.
            return UmlDotGraph.Format(_workflow.GetInfo());
        }
    }
}
