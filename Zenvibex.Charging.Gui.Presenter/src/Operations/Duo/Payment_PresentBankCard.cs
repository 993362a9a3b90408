/*
 * Builds a fixed popup that shows card icons, an illustration, a localized prompt and one grey
 * button that opens the Duo_Pricing screen at this controller's own level. Leaving through the
 * back-from-popup button first tells the communication handler that the user closed the payment
 * UI, then runs the base popup return.
 */
using System;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Payment_PresentBankCard : MinimalScreenController
    {
        /// <summary>
        /// This Id is set on the grey button label and also passed to MapToTransition. The two must
        /// stay equal for a tap on the button to reach the pricing transition.
        /// </summary>
        const int PricingButtonId = 1;

        public Payment_PresentBankCard(ScreenControllerParams args) : base(args)
        {
            Screen = new ScreenDefinition(
                "g6p/plain",
                null,
                new Label[]
                {
                    new Label()
                    {
                        Rect = new Rect(670, 5, 110, 89),
                        GetText = c => "g6p/mastercard",
                        Kind = LabelKind.Icon,
                    },
                    new Label()
                    {
                        Rect = new Rect(550, 20, 109, 49),
                        GetText = c => "g6p/visa",
                        Kind = LabelKind.Icon,
                    },
                    new Label()
                    {
                        Rect = new Rect(193, 95, 414, 212),
                        GetText = c => "g6p/approachTerminal",
                        Kind = LabelKind.Icon,
                    },
                    new Label()
                    {
                        Rect = new Rect(25, 320, 750, 50),
                        GetText = c => c.Messages.Duo_PaymentPresentBankCard,
                        Style = FontStyle.Plain,
                    },
                    new Label()
                    {
                        Rect = new Rect(220, 400, 360, 66),
                        GetText = c => c.Messages.Duo_LoginPricingButton,
                        Style = FontStyle.Title,
                        Flags = LabelFlags.GreyButton,
                        Id = PricingButtonId,
                    },
                }, ButtonFlags.BackFromPopup);

            MapToTransition(PricingButtonId, "Duo_Pricing", Level);
        }

        protected override void BackFromPopup()
        {
            // The close event is sent before the base return, so it goes out ahead of whatever
            // navigation base.BackFromPopup performs.
            CommHandler.Notify<UserClosedPaymentUiEvent>(AppId, new UserClosedPaymentUiEvent());
            base.BackFromPopup();
        }
    }
}
