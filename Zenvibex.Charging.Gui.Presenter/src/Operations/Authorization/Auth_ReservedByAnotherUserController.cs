/*
 * Shows a reserved-by-another-user error: a fixed title and reservation text in the data area,
 * with only Back offered.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Authorization
{
    class Auth_ReservedByAnotherUserController : AuthErrorController
    {
        public Auth_ReservedByAnotherUserController(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition(
                 "g7/plain",
                 null,
                 new Label[] {
                     new Label
                     {
                         // Both texts come from the current culture's messages, so they follow a
                         // language change.
                         GetText = c => c.Messages.AuthError_Title,
                         Style = FontStyle.Title
                     },
                     new Label
                     {
                         Rect = GuiConst.DataRect,
                         GetText = c => c.Messages.AuthError_Reserved
                     }
                },
                ButtonFlags.Back
            );
        }
    }
}
