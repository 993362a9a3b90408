/*
 * Shows a session-finished notice and acknowledges it either after 3 seconds or when the user taps
 * a blank area. Both paths call Next, which notifies the comm handler with an internal
 * AckNotification trigger.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    class Finished_NotificationController : MinimalScreenController
    {
        /// <summary>
        /// Created once in the constructor and armed only in Activate.
        /// </summary>
        private readonly ScreenControllerTimer _timer;

        public Finished_NotificationController(ScreenControllerParams args) : base(args)
        {
            _timer = CreateTimer();

            Screen = new ScreenDefinition(
                "g7/session",
                "g7/tick",
                new Label[] {
                    new Label
                    {
                        GetText = c => c.Messages.FinishedTitle,
                        Style = FontStyle.Title
                    },
                    new Label
                    {
                        GetText = c => c.Messages.FinishedText
                    }
                },
                ButtonFlags.None
            );

            // A tap on any blank area acknowledges at once, without waiting for the timer.
            MapBlank(Next);
        }

        public override void Activate()
        {
            base.Activate();

            // Armed after base.Activate, so the 3-second countdown starts each time the screen
            // becomes active rather than when it is built.
            _timer.Set(TimeSpan.FromSeconds(3), Next);
        }

        private void Next()
        {
            CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.AckNotification) { IsInternal = true });
        }
    }
}
