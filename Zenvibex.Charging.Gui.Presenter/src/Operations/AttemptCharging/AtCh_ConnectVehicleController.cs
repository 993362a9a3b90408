/*
 * Builds the connect-vehicle prompt, whose buttons and timeout depend on whether the configured
 * authorization type is Private. With private authorization the screen offers only the language
 * button and times out to the screen saver. With any other type it also shows the popup back
 * button, which sends a StopTransactionEvseWaiting trigger through the comm handler.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.AttemptCharging
{
    class AtCh_ConnectVehicleController : MinimalScreenController
    {
        public AtCh_ConnectVehicleController(ScreenControllerParams args) : base(args)
        {
            bool isPrivateAuth = GuiSettingsProvider.Settings.Authorization.Type == AuthorizationType.Private;

            Screen = new ScreenDefinition(
                "g7/session",
                "g7/connectVehicle",
                new Label[] {
                    new Label
                    {
                        GetText = c => c.Messages.BeCh_ConnectVehicleTitle,
                        Style = FontStyle.Title
                    },
                    new Label
                    {
                        GetText = c => c.Messages.BeCh_ConnectVehicleText
                    }
                },
                (isPrivateAuth ? ButtonFlags.None : ButtonFlags.BackFromPopup) | ButtonFlags.ChangeLanguage
            );

            // With any other authorization type no timeout action is set here.
            TimeoutAction = isPrivateAuth ? OpenScreenSaver : (Action)null;

            // The mapping is registered in both cases, but the button exists only when
            // BackFromPopup is in the screen's flags, that is, without private authorization.
            Map(ButtonFlags.BackFromPopup, () => CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.StopTransactionEvseWaiting)));
        }
    }
}
