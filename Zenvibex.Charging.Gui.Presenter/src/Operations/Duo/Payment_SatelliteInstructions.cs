/*
 * Shows a timed popup telling the user how to pay at another charger: a localized title, two
 * instruction steps, icons, and the values to type in there. The EVSE id comes from the trigger
 * payload, the master charger code from the credit-card payment settings, and the charge point
 * friendly code from the GUI settings. These values are drawn as data labels placed over the
 * icons. After 30 seconds, or when the user presses back, the controller reports that the payment
 * UI was closed and returns from the popup.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Payment_SatelliteInstructions : MinimalScreenController
    {
        public Payment_SatelliteInstructions(ScreenControllerParams args) : base(args)
        {
            // The payload is cast directly. A payload of another type throws InvalidCastException
            // here, and a null payload throws on the EvseId access.
            int evseId = ((EvseGuiTriggerData)args.Payload).EvseId;

            // The label lambdas capture these locals. masterChargerCode is therefore fixed when
            // the screen is built, while ChargePointFriendlyCode is read again from the captured
            // config object on every render.
            var config = GuiSettingsProvider.Settings;
            var masterChargerCode = config.Payment.CreditCard.MasterChargerCode;

            Screen = new ScreenDefinition(
                "g6p/plain",
                null,
                new Label[]
                {
                    new Label()
                    {
                        // The Step1 message gets the master charger code as its first format
                        // argument. The same code is also drawn on its own in a small Plain label
                        // placed over the walk icon.
                        Rect = new Rect(25, 20, 750, 50),
                        GetText = c => c.Messages.Duo_PaymentSatelliteInstructionsTitle,
                        Style = FontStyle.Title,
                    },
                    new Label()
                    {
                        Rect = new Rect(25, 75, 750, 50),
                        GetText = c => string.Format(c.Messages.Duo_PaymentSatelliteInstructionsStep1, masterChargerCode),
                        Style = FontStyle.Plain,
                    },
                    new Label()
                    {
                        Rect = new Rect(140, 140, 165, 156),
                        GetText = _ => "g6p/walkToMaster",
                        Kind = LabelKind.Icon,
                    },
                    new Label()
                    {
                        Rect = new Rect(435, 175, 295, 107),
                        GetText = _ => "g6p/inputBoxesPaymentCode",
                        Kind = LabelKind.Icon,
                    },
                    new Label()
                    {
                        Rect = new Rect(445, 175, 100, 160),
                        GetText = _ => config.Gui.ChargePointFriendlyCode,
                        Style = FontStyle.Data,
                    },
                    new Label()
                    {
                        Rect = new Rect(620, 175, 100, 160),
                        GetText = _ => evseId.ToString(),
                        Style = FontStyle.Data,
                    },
                    new Label()
                    {
                        Rect = new Rect(160, 230, 40, 50),
                        GetText = _ => masterChargerCode,
                        Style = FontStyle.Plain,
                    },
                    new Label()
                    {
                        Rect = new Rect(25, 315, 750, 50),
                        GetText = c => c.Messages.Duo_PaymentSatelliteInstructionsStep2,
                        Style = FontStyle.Plain,
                    },
                    new Label()
                    {
                        Rect = new Rect(670, 380, 110, 89),
                        GetText = _ => "g6p/mastercard",
                        Kind = LabelKind.Icon,
                    },
                    new Label()
                    {
                        Rect = new Rect(550, 400, 109, 49),
                        GetText = _ => "g6p/visa",
                        Kind = LabelKind.Icon,
                    }

                }, ButtonFlags.BackFromPopup);
            // Timeout takes the same path as the back button. The closed-payment notification is
            // therefore also sent when the user simply leaves the screen alone.
            TimeoutAction = BackFromPopup;
            Timeout = TimeSpan.FromSeconds(30);
        }

        protected override void BackFromPopup()
        {
            CommHandler.Notify<UserClosedPaymentUiEvent>(AppId, new UserClosedPaymentUiEvent());
            base.BackFromPopup();
        }
    }
}
