/*
 * Shows an authorization-failure screen whose supplementary error text, next-attempt button text
 * and button id are all derived from the trigger payload. On Back or timeout it sends an internal
 * timeout event rather than navigating itself.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using System;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    internal class Duo_AuthorizationFailed : AuthErrorController
    {
        public Duo_AuthorizationFailed(ScreenControllerParams args) : base(args)
        {
            // The cast yields null when the payload is not AuthGuiTriggerData. The three out
            // values feed the second label and the white button below.
            GetTextForAuthorizationFailedData(args.Payload as AuthGuiTriggerData, out var getAuthFailedSupplementaryError, out var getNextAttemptText, out var buttonId);

            Screen = new ScreenDefinition("g6p/plain", null, new[]
            {
                new Label { GetText = c => c.Messages.AuthError_Title, Style = FontStyle.Title },
                new Label { GetText = getAuthFailedSupplementaryError},
                new Label { Rect = new Rect(220, 400, 360, 66), GetText = getNextAttemptText, Style = FontStyle.Title, Flags = LabelFlags.WhiteButton, Colour = Colour.Black, Id = buttonId}
            }, ButtonFlags.Back);
            // Back and the timeout tell Operations, whose workflow then shows the status again.
            TimeoutAction = Leave;
            Map(ButtonFlags.Back, Leave);
        }

        private void Leave()
        {
            CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.AuthenticationTimeoutExpired) { IsInternal = true });
        }
    }
}
