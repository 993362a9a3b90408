/*
 * Shows an overcurrent error after a session, with Ok and Help. Ok sends an internal AckFinished
 * trigger; Help shows one support text that names the configured support contact.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    class Finished_OvercurrentErrorController : MinimalScreenController
    {
        public Finished_OvercurrentErrorController(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition(
                "g7/error",
                "g7/cross",
                new Label[] {
                    new Label
                    {
                        GetText = c => c.Messages.FinishedErrorTitle,
                        Style = FontStyle.Title
                    },
                    new Label
                    {
                        Rect = GuiConst.ScreenSaverDetailsRect,
                        GetText = c => c.Messages.FinishedErrorText
                    }
                },
                ButtonFlags.Ok | ButtonFlags.Help
            );

            // Ok is the only way to acknowledge here; no timer or blank-tap mapping is set.
            Map(ButtonFlags.Ok, Next);
        }

        protected override HelpScreenData GetHelpScreenData()
        {
            HelpScreenData helpScreenData = new HelpScreenData();

            helpScreenData.Labels = new Label[] {
                new Label
                {
                    // The ?? "" keeps string.Format from getting a null format: if
                    // Help_SupportText is missing, string.Format("", contact) returns an empty
                    // string, so an empty label appears instead of an exception.
                    GetText = c => string.Format(c.Messages.Help_SupportText ?? "", GuiSettingsProvider.Settings.Authorization.SupportContact)
                },
            };

            return helpScreenData;
        }

        private void Next()
        {
            CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.AckFinished) { IsInternal = true });
        }
    }
}
