/*
 * Shows a randomly chosen commercial image with a close button, and leaves it by sending the queue
 * trigger. That happens on close, when the configured timeout set in Activate runs out, or at once
 * from the constructor when no image is available.
 */
using System;

using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    internal class Charging_CommercialsController : MinimalScreenController
    {
        private readonly ScreenControllerTimer _timer;

        public Charging_CommercialsController(ScreenControllerParams args)
            : base(args)
        {
            _timer = CreateTimer();

            string commercialImage = CommercialRepositoryFactory.Create().GetRandomCommercialImage();

            // With no image, the queue trigger is sent during construction and both the Screen
            // assignment and the Close mapping are skipped.
            if (commercialImage == null)
            {
                CloseCommercials();
                return;
            }

            Screen = new ScreenDefinition(commercialImage, null, null, ButtonFlags.Close | ButtonFlags.Frame);
            Map(ButtonFlags.Close, CloseCommercials);
        }

        public override void Activate()
        {
            base.Activate();

            TimeSpan interval = GuiSettingsProvider.Settings.Gui.CommercialsTimeout;
            _timer.Set(interval, CloseCommercials, false, false);
        }

        private void CloseCommercials()
        {
            SendTrigger(GuiTrigger.Queue);
        }
    }
}
