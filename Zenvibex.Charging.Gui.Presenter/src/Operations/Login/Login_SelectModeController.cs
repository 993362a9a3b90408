/*
 * Shows a select-mode title with Ok and language buttons. Ok, or a tap on a blank area, leads to
 * Login_PossibilitiesController at the current level, and inactivity opens the screen saver.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    internal class Login_SelectModeController : MinimalScreenController
    {
        public Login_SelectModeController(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition("g7/plain", null, new[]
            {
                new Label
                {
                    GetText = c => c.Messages.Login_SelectMode,
                    Style = FontStyle.Title,
                },
            }, buttons: ButtonFlags.Ok | ButtonFlags.ChangeLanguage);
            MapToTransition(ButtonFlags.Ok, "Login_PossibilitiesController", Level);
            MapBlank(Next);
            TimeoutAction = OpenScreenSaver;
        }

        private void Next()
        {
            // Pushes the state change directly with empty trigger data, reaching the same state
            // that the Ok mapping transitions to.
            PushMessage(new AppStateChange{ AppId = AppId, StateName = "Login_PossibilitiesController", Level = Level, Data = new GuiTriggerData()});
        }
    }
}
