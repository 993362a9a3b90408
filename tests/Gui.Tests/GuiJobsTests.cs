/*
 * Plays Operations' side of charging jobs against the presenter hosted by GuiFixture. Each test
 * calls Begin for a model, changes settings only after that call, and sends states and level
 * closes. It then touches the recording window and waits for the expected controller or text, or
 * expects the message the presenter sends back.
 */
using System;
using System.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter;

namespace Gui.Tests
{
    /// <summary>
    /// Screens for Operations' states and touches, through the real CommHandler (loopback) and
    /// LayerManager, the window replaced by a recording one.
    /// </summary>
    [Collection("gui")]
    public class GuiJobsTests
    {
        private readonly GuiFixture _gui;
        /// <summary>
        /// Read at each use, so it follows the current culture.
        /// </summary>
        private static CultureMessages Texts => CultureProvider.Current.Messages;

        public GuiJobsTests(GuiFixture gui) => _gui = gui;

        [Fact]
        public void Start_ShowsBootScreen_ServesOperations_AndItsFirstState()
        {
            // The first shot ever recorded is the boot screen drawn when Run starts, whichever
            // test runs first.
            Assert.Equal("g7/boot", _gui.Window.Shots.First().Bg);
            Assert.True(_gui.Ops.IsConnected);
            _gui.Begin(ChargePointModel.G7);

            // PreInit shows the LoadingController.
            _gui.State(nameof(ChargerState.PreInit));

            _gui.WaitActive("LoadingController");
        }

        [Fact]
        public void ChargingSession_ScreensFollowOperationsStates()
        {
            _gui.Begin(ChargePointModel.G7);

            _gui.State(nameof(ChargerState.Available));
            // The idle screen is recognized by its whole text being the single select-mode
            // message.
            GuiFixture.Wait(() => _gui.Last?.Text == Texts.Login_SelectMode, "idle screen");
            _gui.State(nameof(ChargerState.WaitingForCable));
            GuiFixture.Wait(() => _gui.Last?.Icon == "g7/connectVehicle", "connect vehicle");
            // The authorization screen opens on a level above the charge point level.
            _gui.State(nameof(ChargerState.WaitingForAuthServer), UiLevel.UserAuthorization);
            _gui.WaitActive("Auth_WaitingForAuthResponseController");
            // Closing that level uncovers the charge point level screen, which still holds
            // WaitingForCable.
            _gui.Send(new CloseLevel { AppId = AppId.Gui, LevelToClose = UiLevel.UserAuthorization });
            _gui.WaitActive("AtCh_ConnectVehicleController");
            _gui.State(nameof(ChargerState.ChargingOverview));
            // "12.5" is EVSE 1's energy from GuiFixture.Data.
            GuiFixture.Wait(() => _gui.Last?.Text.Contains("12.5") == true, "charging status with its energy");
            _gui.State(nameof(ChargerState.ChargingStopped));
            _gui.WaitActive("Finished_NotificationController");

            // the failure reason arrives typed, so the screen names it
            _gui.State(nameof(ChargerState.WaitingForCard), UiLevel.UserAuthorization, new AuthGuiTriggerData(ChargingAuthorizationStatus.Invalid));
            GuiFixture.Wait(() => _gui.Last?.Text.Contains(Texts.AuthError_UnknownCard) == true, "authorization failure reason");
        }

        [Fact]
        public void LoginPossibilities_ShowsAllFiveEnabledIdentifications()
        {
            _gui.Begin(ChargePointModel.G7);
            // Settings are changed after Begin, because Begin resets them.
            var identifications = GuiSettingsProvider.Settings.Authorization.Identifications;
            var types = new[] { IdentificationType.Pin, IdentificationType.Rfid, IdentificationType.Sms, IdentificationType.MobileApp, IdentificationType.BankCard };
            // DisplayOrder follows the array index, so the tiles should appear in the order of
            // types.
            for (int i = 0; i < types.Length; i++)
                identifications[types[i]] = new IdentificationTypeSettings { Type = types[i], DisplayOrder = i, IsInstalled = true, IsEnabled = true };

            _gui.State(nameof(ChargerState.Authenticated));
            _gui.WaitActive("Login_PossibilitiesController");

            // Every second label, starting at index 0, carries a tile's image name.
            Assert.Equal(new[] { "g7/pin", "g7/rfid", "g7/sms", "g7/app", "g7/bankCard" }, _gui.Last.Labels.Where((_, i) => i % 2 == 0).Select(l => l.Text));
        }

        [Fact]
        public void Touches_ReachOperations()
        {
            _gui.Begin(ChargePointModel.G7);

            _gui.State(nameof(ChargerState.ChargingOverview));
            _gui.WaitActive("Charging_StatusController");
            _gui.Window.Touch(ButtonFlags.Fast);
            // The Fast button reaches Operations as a charging mode change.
            Assert.Equal(ChargingMode.Fast, _gui.Expect<SetChargingModeUiEvent>().ChargingMode);

            _gui.State(nameof(ChargerState.ChargingDepartureSelection));
            _gui.WaitActive("Charging_DepartureOnStartedController");
            _gui.Window.Touch(ButtonFlags.Ok);
            // SetDepartureTimeUiEvent must arrive before the trigger below, since Expect discards
            // what it passes over.
            _gui.Expect<SetDepartureTimeUiEvent>();
            // the picker's Continue is the trigger Operations' charger workflow leaves the selection with
            Assert.True(_gui.Expect<GuiTriggerEvent>(e => e.GuiTrigger == GuiTrigger.ChargerSetDeparture).IsInternal);

            // "Charging_Stop" is a screen name rather than a ChargerState, which the factory also
            // accepts.
            _gui.State("Charging_Stop");
            _gui.WaitActive("Charging_StopController");
            _gui.Window.Touch(ButtonFlags.Ok);
            Assert.Equal(1, _gui.Expect<StopChargingUiEvent>().EvseId);

            _gui.State("Login_Pin", UiLevel.UserAuthorization);
            _gui.WaitActive("Login_PinController");
            // Label ids 1 to 4 are the digit keys.
            foreach (var digit in new[] { 1, 2, 3, 4 })
                _gui.Window.Touch(label: digit);
            // Waits until Ok is offered, which happens only once the PIN is complete.
            GuiFixture.Wait(() => _gui.Last?.Buttons.HasFlag(ButtonFlags.Ok) == true, "PIN complete");
            _gui.Window.Touch(ButtonFlags.Ok);
            Assert.Equal("1234", _gui.Expect<PinEnteredRequest>().Pin);

            _gui.Send(new CloseLevel { AppId = AppId.Gui, LevelToClose = UiLevel.UserAuthorization });
            _gui.State(nameof(ChargerState.WaitingForCable));
            _gui.WaitActive("AtCh_ConnectVehicleController");
            _gui.Window.Touch(ButtonFlags.BackFromPopup);
            // not internal: Operations' GuiController turns it into AuthenticationCancelled
            Assert.False(_gui.Expect<GuiTriggerEvent>(e => e.GuiTrigger == GuiTrigger.AuthenticationCancelled).IsInternal);
        }

        [Fact]
        public void Language_Help_ScreenSaver_AndSystemInformation()
        {
            _gui.Begin(ChargePointModel.G7);
            // A short timeout so the screen saver appears within the test.
            GuiSettingsProvider.Settings.Gui.ScreenSaverTimeout = TimeSpan.FromMilliseconds(500);

            // the screen saver after its timeout, and back on a tap
            _gui.State(nameof(ChargerState.Available));
            _gui.WaitActive("ScreenSaverController");
            // Raised again before the tap, so the screen saver does not return during the rest of
            // the test.
            GuiSettingsProvider.Settings.Gui.ScreenSaverTimeout = TimeSpan.FromMinutes(1);
            _gui.Window.Touch();
            // The tap returns to the Available state's screen.
            _gui.WaitActive("Login_SelectModeController");

            _gui.State(nameof(ChargerState.WaitingForCable));
            _gui.WaitActive("AtCh_ConnectVehicleController");
            _gui.Window.Touch(ButtonFlags.ChangeLanguage);
            _gui.WaitActive("LanguageScreenController");
            // Label 0 shows the current language code.
            Assert.Equal(Texts.LangCode, _gui.Last.Labels[0].Text);
            // Choosing label 1 returns to the screen the language picker was opened from.
            _gui.Window.Touch(label: 1);
            _gui.WaitActive("AtCh_ConnectVehicleController");

            _gui.State(nameof(ChargerState.Faulted));
            _gui.WaitActive("InFaultController");
            _gui.Window.Touch(ButtonFlags.Help);
            _gui.WaitActive("HelpScreenController");
            // Back closes the help popup and uncovers the fault screen.
            _gui.Window.Touch(ButtonFlags.BackFromPopup);
            _gui.WaitActive("InFaultController");

            _gui.State(nameof(ChargerState.ServiceMenu));
            _gui.WaitActive("SystemInformation");
            // Label 1 asks Operations for page 1, answered by the fixture's canned reply.
            _gui.Window.Touch(label: 1);
            Assert.Equal(1, _gui.Expect<SystemInformationScreenRequest>().Page);
            GuiFixture.Wait(() => _gui.Last?.Text.Contains("eth-address") == true, "Operations' answer on the page");
        }

        [Fact]
        public void Duo_StatusLoginTiles_AndPaymentScreens()
        {
            // G6P is a two-connector model. Payment is enabled after Begin, since Begin resets
            // settings.
            _gui.Begin(ChargePointModel.G6P);
            var payment = GuiSettingsProvider.Settings.Payment.CreditCard;
            payment.IsEnabled = payment.Terminal.IsInstalled = payment.Terminal.IsEnabled = true;

            // EVSE 1 charging and EVSE 2 available give the Duo_Status screen.
            _gui.State(nameof(ChargerState.Idle), state: GuiFixture.Data(EvseState.Charging, EvseState.Available));
            _gui.WaitActive("Duo_Status");
            _gui.Window.Touch(label: 2);
            _gui.WaitActive("Duo_Login");

            // A new state brings Duo_Status back from the login tile.
            _gui.State(nameof(ChargerState.PowerAvailableCheck), state: GuiFixture.Data(EvseState.Charging, EvseState.Available));
            _gui.WaitActive("Duo_Status");
            _gui.Window.Touch(label: 4);
            _gui.WaitActive("Payment_LocalOrRemote");
            _gui.Window.Touch(label: 3);
            _gui.WaitActive("Payment_SelectConnector");
            // The keys 4, 7 and 2 followed by label 13 come out as charger code "47" and connector
            // code "2", as asserted below.
            foreach (var digit in new[] { 4, 7, 2, 13 })
                _gui.Window.Touch(label: digit);
            _gui.WaitActive("Payment_CheckingConnector");
            // The check request is awaited first, since Expect discards messages it passes over.
            var check = _gui.Expect<PaymentConnectorCheckRequest>();
            Assert.Equal(("47", "2"), (check.ChargerCode, check.ConnectorCode));
            Assert.True(_gui.Expect<PaymentPreauthorizationRequest>().IsAcCharger);

            // Operations' payment states replace the checking popup
            _gui.State(nameof(ChargerState.WaitingForPayment), UiLevel.Payment, new PaymentConnectorData("47", "2"));
            _gui.WaitActive("Payment_PresentBankCard");
            _gui.State(nameof(ChargerState.ChargingInProgress), UiLevel.Payment, new PaymentConnectorData("47", "2"));
            _gui.WaitActive("Payment_ChargingStarted");
        }
    }
}
