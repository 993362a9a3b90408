/*
 * Shows an authenticating message over an image sequence with no buttons, so the user cannot leave
 * this screen from it.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Authorization
{
    class Auth_WaitingForAuthResponseController : MinimalScreenController
    {

        public Auth_WaitingForAuthResponseController(ScreenControllerParams args) : base(args)
        {
            // The sequence names run wait0 through wait31, from Range(0, 32), and are passed with
            // a 30 ms span; no second image is given.
            Screen = new ScreenDefinition(
                Enumerable.Range(0, 32).Select(i => "g7/wait" + i).ToList(),
                TimeSpan.FromMilliseconds (30),
                null,
                new[]
                {
                    new Label
                    {
                        GetText = c => c.Messages.Login_Authenticating,
                        Style = FontStyle.Title
                    }
                },
                ButtonFlags.None
            );
        }

    }
}
