/*
 * Checks the rules the GUI jobs rely on. OperationsScreenControllerFactory maps a state or screen
 * name to a controller class per model and rejects names belonging to the other model. An
 * authorization refusal from the service shows the unknown-card text. The UiLevel values form a
 * contiguous, ordered range.
 */
using System;
using System.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.Operations;

namespace Gui.Tests
{
    /// <summary>The rules the jobs rest on: the screen controller lookup and the order of the levels.</summary>
    [Collection("gui")]
    public class GuiRulesTests
    {
        private readonly GuiFixture _gui;

        public GuiRulesTests(GuiFixture gui) => _gui = gui;

        [Theory]
        [InlineData(ChargePointModel.G7, "WaitingForCable", "AtCh_ConnectVehicleController")]
        [InlineData(ChargePointModel.G7, "Charging_Stop", "Charging_StopController")]
        [InlineData(ChargePointModel.G6P, "PreInit", "LoadingController")]
        [InlineData(ChargePointModel.G6P, "Idle", "Duo_Status")]
        public void Factory_FindsTheScreenForAStateOrScreenName_AndKeepsTheStateName(ChargePointModel model, string state, string controller)
        {
            _gui.Begin(model);
            // Begin first, so the model and settings match the factory's model.
            var created = new OperationsScreenControllerFactory(model).Create(state, UiLevel.ChargePoint, AppId.Gui, null);

            // The controller keeps the name it was created with, even when that name is a screen
            // name such as "Charging_Stop".
            Assert.Equal((controller, state), (created.GetType().Name, created.StateName));
        }

        [Theory]
        [InlineData(ChargePointModel.G7, "Duo_Status")]
        [InlineData(ChargePointModel.G6P, "Charging_Stop")]
        public void Factory_RejectsAScreenOfTheOtherModel(ChargePointModel model, string state)
        {
            _gui.Begin(model);
            // A screen that belongs only to the other model throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new OperationsScreenControllerFactory(model).Create(state, UiLevel.ChargePoint, AppId.Gui, null));
        }

        [Fact]
        public void AuthError_ARemoteRefusalTheAuthorizationServiceGives_ShowsTheUnknownCardScreen()
        {
            _gui.Begin(ChargePointModel.G7);
            // A status other than Invalid must also name the unknown card.
            _gui.State(nameof(ChargerState.WaitingForCard), UiLevel.UserAuthorization, new AuthGuiTriggerData(ChargingAuthorizationStatus.Other_IdTagNotDeactivated));

            GuiFixture.Wait(() => _gui.Last?.Text.Contains(CultureProvider.Current.Messages.AuthError_UnknownCard) == true, "unknown card screen");
        }

        [Fact]
        public void Levels_AreContiguousIndexes_WithTheScreenSaverOnTop_AndPopupsAboveOperationsLevels()
        {
            // Distinct makes aliased members count once.
            var values = Enum.GetValues<UiLevel>().Select(l => (int)l).Distinct().OrderBy(v => v).ToArray();

            // The values must be exactly 0 to n-1: a gap such as 0, 1, 3 fails.
            Assert.Equal(Enumerable.Range(0, values.Length), values);
            Assert.Equal(values.Max(), (int)UiLevel.ScreenSaverLayer);
            // The higher the level, the further above it shows, which is why authorization screens
            // cover charge point screens.
            Assert.True(UiLevel.Navigational > UiLevel.Payment && UiLevel.Payment > UiLevel.UserAuthorization && UiLevel.UserAuthorization > UiLevel.ChargePoint);
        }
    }
}
