/*
 * Shows a fixed authorization-error screen with a title, a card-not-used-in-charging message and a
 * Back button. The constructor maps no buttons and sets no timeout of its own.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    internal class Duo_CardNotUsedInCharging : AuthErrorController
    {
        public Duo_CardNotUsedInCharging(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition("g6p/plain", null, new[]
            {
                new Label { GetText = c => c.Messages.AuthError_Title, Style = FontStyle.Title },
                new Label { GetText = c => c.Messages.AuthError_CardNotUsedInCharging }
            }, ButtonFlags.Back);
        }
    }
}
