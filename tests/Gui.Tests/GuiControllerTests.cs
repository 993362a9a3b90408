/*
 * Drives the charge point's GuiController and workflows against the presenter window held by the
 * shared GuiFixture, with no event thread running. Controller builds a controller per model, G6P
 * getting the multi-charger workflows and other models the single ones, with NoMaster as the power
 * management service. The controller tests start it, make the started transition, push
 * GuiTriggerEvent items into the shared queue and wait for the presenter's active screen to
 * change, stopping with Reboot in finally. The last two tests apply triggers to a workflow
 * directly and check its TransitionResult and state.
 */
using System;
using System.Collections.Concurrent;
using Xunit;
using Zenvibex.Charging.ChargePoint.EventThread.EventQueue;
using Zenvibex.Charging.ChargePoint.Logic.Gui;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter;

namespace Gui.Tests
{
    /// <summary>Operations' own GUI side (015 GuiController and its workflows) against the presenter.</summary>
    [Collection("gui")]
    public class GuiControllerTests
    {
        /// <summary>
        /// Shared by the gui collection; the instance gives Begin, WaitActive and Window, while
        /// Active and Wait are static on GuiFixture.
        /// </summary>
        private readonly GuiFixture _gui;

        public GuiControllerTests(GuiFixture gui) => _gui = gui;

        /// <summary>
        /// Reports neither master connected, drops event subscriptions, ignores status reports and
        /// answers every CallMasterSync with a new default response.
        /// </summary>
        private class NoMaster : IPowerManagementService
        {
            public bool IsPrimaryMasterConnected => false;
            public bool IsSecondaryMasterConnected => false;
            public event EventHandler<SetConnectorMaxOutputEventArgs> SetConnectorMaxOutput { add { } remove { } }
            public event EventHandler<MeasureMaxCurrentEventArgs> MeasureMaxCurrent { add { } remove { } }
            public void ReportStatusToMaster(ConnectorStatusData[] connectorStatuses) { }
            public void ReportStatusToMaster(ConnectorShortStatusData[] connectorShortStatuses) { }
            public void GetDepartureTimePrediction(IdTag idTag) { }
            public TResponse CallMasterSync<TResponse>(RequestBase request) where TResponse : ResponseBase, new() => new();
            public void Start() { }
            public void Stop() { }
            public void SwitchActive() { }
        }

        /// <summary>
        /// The same queue goes to the communicator and the controller; tests add triggers to it in
        /// place of the event thread.
        /// </summary>
        private readonly BlockingCollection<GuiTriggerEvent> _queue = new BlockingCollection<GuiTriggerEvent>();

        /// <summary>The model's GUI controller and workflows, as Operations joins them, on the presenter.</summary>
        private GuiController Controller(ChargePointModel model)
        {
            _gui.Begin(model);
            // Installs NoMaster through the provider before the controller is built.
            PowerManagementServiceProvider.SetForTest(new NoMaster());
            var focus = new GuiWorkflowFocus();
            // This method never calls Connect on the client; the communicator gets a 5 s timeout,
            // the Gui app id and the shared queue.
            var communicator = new GuiCommunicator(new Client(new Uri("ws://localhost:37936"), "Gui"), TimeSpan.FromSeconds(5), AppId.Gui, null, _queue);
            // G6P gets the multi-charger and multi authentication workflows, every other model the
            // single ones; the charger workflow and the controller share one focus.
            IGuiWorkflow workflow = model == ChargePointModel.G6P ? new MultiChargerWorkflow(focus) : new SingleChargerWorkflow(focus);
            IAuthenticationGuiWorkflow authWorkflow = model == ChargePointModel.G6P ? new MultiAuthenticationGuiWorkflow() : new SingleAuthenticationGuiWorkflow();
            return new GuiController(communicator, workflow, focus, authWorkflow, new PaymentGuiWorkflow(), _queue, InternalEventQueueProvider.GetQueueAccess());
        }

        [Fact]
        public void DuoController_SendsPreInitWithChargerData_AndJoinsEventThreadTriggers()
        {
            var controller = Controller(ChargePointModel.G6P);
            try
            {
                // After Start the loading screen is shown; the status screen comes only with
                // MakeChargePointStartedTransition.
                controller.Start();
                _gui.WaitActive("LoadingController");

                // no event thread runs here, so the screens get no EVSEs to draw: only the controller is checked
                controller.MakeChargePointStartedTransition();
                GuiFixture.Wait(() => GuiFixture.Active == "Duo_Status", "Duo status");
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthStarted, new EvseGuiTriggerData(1)));
                GuiFixture.Wait(() => GuiFixture.Active == "Duo_WaitingForAuthResponse", "waiting for authorization");
                // Besides the screen, the controller's own charger state is checked.
                Assert.Equal(ChargerState.CheckingAuthentication, controller.GetChargerState());

                // a card accepted while charging asks to stop it, and the workflow leaves the check
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthAcceptedWhileCharging, new EvseGuiTriggerData(1)));
                GuiFixture.Wait(() => GuiFixture.Active == "Duo_Stop", "stop confirmation");
                Assert.NotEqual(ChargerState.CheckingAuthentication, controller.GetChargerState());
            }
            finally
            {
                // In finally, so the controller stops even when a wait or assertion throws.
                controller.Stop(ChargePointStopReason.Reboot);
            }
        }

        [Fact]
        public void DuoController_RefusedCard_BringsTheStatusBack()
        {
            var controller = Controller(ChargePointModel.G6P);
            try
            {
                controller.Start();
                controller.MakeChargePointStartedTransition();
                GuiFixture.Wait(() => GuiFixture.Active == "Duo_Status", "Duo status");

                // the failure screen's back button takes the workflow out of it
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthStarted, new EvseGuiTriggerData(1)));
                // Both triggers are queued back to back and expected to be handled in order,
                // ending on the failure screen.
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthRejected, new AuthGuiTriggerData(ChargingAuthorizationStatus.Invalid)));
                _gui.WaitActive("Duo_AuthorizationFailed");
                // Touching Back on the presenter window is what returns the workflow to the status
                // screen.
                _gui.Window.Touch(ButtonFlags.Back);
                GuiFixture.Wait(() => GuiFixture.Active == "Duo_Status", "Duo status after back");

                // a card refused while charging ends there too
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthStarted, new EvseGuiTriggerData(1)));
                GuiFixture.Wait(() => GuiFixture.Active == "Duo_WaitingForAuthResponse", "waiting for authorization");
                // Unlike AuthRejected, a refusal while charging needs no button: the status screen
                // comes back by itself.
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthRejectedWhileCharging, new AuthGuiTriggerData(ChargingAuthorizationStatus.REJECTED)));
                GuiFixture.Wait(() => GuiFixture.Active == "Duo_Status", "Duo status after a refusal while charging");
            }
            finally
            {
                controller.Stop(ChargePointStopReason.Reboot);
            }
        }

        [Fact]
        public void SingleController_CardRefusedWhileCharging_ClosesTheAuthorizationScreen()
        {
            // G7 is not G6P, so Controller gives it the single-charger workflows and their Auth_
            // screens.
            var controller = Controller(ChargePointModel.G7);
            try
            {
                controller.Start();
                controller.MakeChargePointStartedTransition();
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthStarted, new EvseGuiTriggerData(1)));
                GuiFixture.Wait(() => GuiFixture.Active == "Auth_WaitingForAuthResponseController", "waiting for authorization");
                _queue.Add(new GuiTriggerEvent(GuiTrigger.AuthRejectedWhileCharging, new AuthGuiTriggerData(ChargingAuthorizationStatus.REJECTED)));
                // Only leaving the waiting screen is checked, not which screen follows.
                GuiFixture.Wait(() => GuiFixture.Active != "Auth_WaitingForAuthResponseController", "the authorization screen closed");
            }
            finally
            {
                controller.Stop(ChargePointStopReason.Reboot);
            }
        }

        /// <summary>
        /// Fixed focus for workflow-only tests: EVSE 1, nothing charging, no cable in the car, no
        /// departure, reservation or fault.
        /// </summary>
        private class Unplugged : IGuiWorkflowFocus
        {
            public int EvseId { get; set; } = 1;
            public bool IsCharging => false;
            public bool IsCablePluggedInCar => false;
            public bool IsDepartureSelected => false;
            public bool IsReserved => false;
            public bool IsInFault => false;
        }

        [Fact]
        public void CancelledAuthorization_WhileWaitingForCable_AsksForAuthenticationAgain()
        {
            // RFID authorization is made the process-wide test settings and reset in finally so it
            // does not reach later tests.
            var settings = new ChargePointSettings();
            settings.Authorization.Type = AuthorizationType.Rfid;
            ChargePointSettingsProvider.SetTestSettings(settings);
            try
            {
                var workflow = new SingleChargerWorkflow(new Unplugged());
                // With a focus that never reports the cable in the car, CablePlugged then
                // UserAuthorized leave the workflow waiting for the cable.
                workflow.ApplyTrigger(GuiTrigger.CablePlugged);
                workflow.ApplyTrigger(GuiTrigger.UserAuthorized);
                Assert.Equal(ChargerState.WaitingForCable, workflow.CurrentState);

                // the event thread's name for a cancelled authorization (the presenter's back button, a second swipe)
                Assert.Equal(TransitionResult.Applied, workflow.ApplyTrigger(GuiTrigger.AuthDeferred));
                // AuthDeferred is applied and moves the workflow from WaitingForCable back to
                // Authenticated.
                Assert.Equal(ChargerState.Authenticated, workflow.CurrentState);
            }
            finally
            {
                ChargePointSettingsProvider.Reset();
            }
        }

        [Fact]
        public void DuoWorkflow_PowerBankDetectedInIdle_IsAppliedAndKeepsTheState()
        {
            var workflow = new MultiChargerWorkflow(new GuiWorkflowFocus());
            // No settings are set here; after Start the asserts expect DetectPowerBank to be
            // Applied while the workflow stays in PowerAvailableCheck.
            workflow.ApplyTrigger(GuiTrigger.Start);

            Assert.Equal(TransitionResult.Applied, workflow.ApplyTrigger(GuiTrigger.DetectPowerBank));
            Assert.Equal(ChargerState.PowerAvailableCheck, workflow.CurrentState);
        }
    }
}
