/*
 * Shows a waiting-for-vehicle screen made of a generated image sequence, a title, body text and no
 * buttons.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.AttemptCharging
{
    class AtCh_WaitingVehicleController : MinimalScreenController
    {
        public AtCh_WaitingVehicleController(ScreenControllerParams args) : base(args)
        {
            // Enumerable.Range(0, 32) produces the names AtCh_WaitingVehicle0 through
            // AtCh_WaitingVehicle31, which are passed in order together with a 30 ms span.
            Screen = new ScreenDefinition(
                Enumerable.Range(0, 32).Select(i => "g7/AtCh_WaitingVehicle" + i).ToList(),
                TimeSpan.FromMilliseconds (30),
                "g7/waitingVehicle",
                new Label[] {
                    new Label {
                        GetText = c => c.Messages.BeCh_WaitingVehicleTitle,
                        Style = FontStyle.Title
                    },
                    new Label
                    {
                        GetText = c => c.Messages.BeCh_WaitingVehicleText
                    }
                },
                ButtonFlags.None
            );
        }
    }
}
