/*
 * Shows a card-not-used-in-charging error with the same three-label layout as the
 * authorization-failed screen, filled from the payload by GetTextForAuthorizationFailedData.
 * Unlike that screen, it places the explanatory text in GuiConst.DataRect.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Authorization
{
    class Auth_CardNotUsedInChargingController : AuthErrorController
    {
        public Auth_CardNotUsedInChargingController(ScreenControllerParams args) : base(args)
        {
            // A payload of any other type becomes null through the as cast before it reaches the
            // helper.
            GetTextForAuthorizationFailedData(args.Payload as AuthGuiTriggerData, out Func<Culture, string> textBefore, out Func<Culture, string> text, out int id);

            Screen = new ScreenDefinition(
                 "g7/plain",
                 null,
                 new Label[] {
                     new Label
                     {
                         // The button label below carries the helper's id, which lets the label be
                         // told apart from the others.
                         GetText = c => c.Messages.AuthError_Title,
                         Style = FontStyle.Title
                     },
                     new Label
                     {
                         Rect = GuiConst.DataRect,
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
