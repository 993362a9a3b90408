/*
 * Shows an authorization failure: a title, explanatory text and a black blank-styled button label.
 * The text of the last two labels and the button's id come from the trigger payload through the
 * base helper GetTextForAuthorizationFailedData.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Authorization
{
    class Auth_AuthorizationFailedController : AuthErrorController
    {
        public Auth_AuthorizationFailedController(ScreenControllerParams args) : base(args)
        {
            // The as cast yields null when the payload is not an AuthGuiTriggerData, and that null
            // is what the helper then receives.
            GetTextForAuthorizationFailedData(args.Payload as AuthGuiTriggerData, out Func<Culture, string> textBefore, out Func<Culture, string> text, out int id);

            Screen = new ScreenDefinition(
                 "g7/plain",
                 null,
                 new Label[] {
                     new Label
                     {
                         // Only this title is fixed text; the other two labels use the delegates
                         // the helper returned.
                         GetText = c => c.Messages.AuthError_Title,
                         Style = FontStyle.Title
                     },
                     new Label
                     {
                         GetText = textBefore
                     },
                     new Label
                     {
                         Rect = GuiConst.ButtonRect,
                         GetText = text,
                         Style = FontStyle.Title,
                         Flags = LabelFlags.BlankButton,
                         Colour = Colour.Black,
                         Id = id
                     }
                },
                ButtonFlags.Back
            );
        }
    }
}
