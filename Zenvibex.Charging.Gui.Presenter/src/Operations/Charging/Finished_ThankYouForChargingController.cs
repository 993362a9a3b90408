using System;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    /// <summary>
    /// Closing screen of a session. It goes back to the screen saver on a tap, on OK, or after
    /// eight seconds.
    /// </summary>
    class Finished_ThankYouForChargingController : MinimalScreenController
    {
        private readonly ScreenControllerTimer _timer;

        public Finished_ThankYouForChargingController(ScreenControllerParams args) : base(args)
        {
            _timer = CreateTimer();

            Screen = new ScreenDefinition(
                "g7/thankYou",
                null,
                new Label[] {
                    new Label
                    {
                        GetText = c => c.Messages.ThankYouForCharging,
                        Style = FontStyle.Title
                    }
                },
                ButtonFlags.Ok
            );

            MapBlank(Next);
            Map(ButtonFlags.Ok, Next);
        }

        private void Next()
        {
            // The display language goes back to the first configured one (English by default) before the screen saver, so the next user
            // does not inherit the previous user's choice.
            CultureProvider.Set(0);

            SendTrigger(GuiTrigger.ResetScreenSaver);
        }

        public override void Activate()
        {
            base.Activate();

            // The timeout starts on activation. Every exit path uses the same Next.
            _timer.Set(TimeSpan.FromSeconds(8), Next);
        }
    }
}
