/*
 * Builds a popup screen with a title, two instruction steps and a large code for this charger.
 * Step one has the configured master charger code inserted into it. The back button and a
 * 30-second timeout both lead to the login possibilities screen.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using System;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    internal class Payment_SatelliteInstructions : MinimalScreenController
    {
        public Payment_SatelliteInstructions(ScreenControllerParams args) : base(args)
        {
            // The settings object is read once here, and the label lambdas close over it. The
            // friendly code is therefore read from this object each time that label's text is
            // produced, while the master charger code is fixed at construction.
            ChargePointSettings settings = GuiSettingsProvider.Settings;
            // If this code is null, string.Format inserts an empty string into the step text
            // rather than throwing.
            string masterChargerCode = settings.Payment.CreditCard.MasterChargerCode;
            // The EVSE number is fixed at 1, matching the Evses[1] check on the earlier screens.
            int evseId = 1;

            // Each Rect is left, top, width, height, so the title and the two step lines sit at
            // tops 40, 85 and 120. In the code label, PadLeft pads short friendly codes to two
            // digits, so "7" shows as "07 - 1" and "123" stays "123 - 1".
            Screen = new ScreenDefinition("g7/plain", null, new[]
            {
                new Label {
                    Rect = new Rect(20, 40, 300, 50),
                    GetText = c => c.Messages.Inch_PaymentSatelliteInstructionsTitle,
                    Style = FontStyle.Title,
                },
                new Label {
                    Rect = new Rect(20, 85, 280, 50),
                    GetText = c => $"{string.Format(c.Messages.Inch_PaymentSatelliteInstructionsStep1, masterChargerCode)}",
                    Style = FontStyle.Plain,
                },
                new Label {
                    Rect = new Rect(20, 120, 280, 50),
                    GetText = c => $"{c.Messages.Inch_PaymentSatelliteInstructionsStep2}",
                    Style = FontStyle.Plain,
                },
                new Label {
                    Rect = new Rect(120, 155, 100, 160),
                    GetText = _ => $"{settings.Gui.ChargePointFriendlyCode.PadLeft(2,'0')} - {evseId}",
                    Style = FontStyle.Data,
                },
            }, ButtonFlags.BackFromPopup);
            // After 30 s with no action the screen leaves exactly as the back button would.
            TimeoutAction = () => BackFromPopup();
            Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Overriding this sends both the back button and the timeout to the login possibilities
        /// screen at screen-saver level, not to whichever screen opened the popup.
        /// </summary>
        protected override void BackFromPopup()
        {
            TransitionTo("Login_PossibilitiesController", UiLevel.ScreenSaverCycle);
        }
    }
}
