/*
 * Chooses an error screen's title, body text and button caption from the PaymentError in the
 * payload, using two switch expressions that share the same error cases. The confirm button is the
 * only way out: it notifies the payment side that the payment UI was closed and then leaves the
 * popup. Construction requires a PaymentErrorData payload.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    /// <summary>
    /// Error screen for a failed start on a satellite. Its confirm button closes the payment UI and
    /// returns from the popup.
    /// </summary>
    class Payment_Troubleshoot : MinimalScreenController, ICanGoBack
    {
        public ScreenController PreviousController { get; set; }

        const int ConfirmButtonId = 1;

        public Payment_Troubleshoot(ScreenControllerParams args) : base(args)
        {
            // A payload that is null or of the wrong type stops construction with an exception.
            if (args.Payload is not PaymentErrorData payload)
            {
                throw new ArgumentNullException(nameof(args.Payload));
            }

            Screen = new ScreenDefinition(
                "g6p/plain",
                null,
                new[]
                {
                    new Label()
                    {
                        // The lambdas capture payload and take the culture at call time, so the
                        // texts are rebuilt in the current language on each render.
                        Rect = new Rect(20, 20, 760, 40),
                        GetText = c => GetTitle(payload, c),
                        Style = FontStyle.Title,
                    },
                    new Label()
                    {
                        Rect = new Rect(25, 150, 750, 250),
                        GetText = c => GetText(payload, c),
                        Style = FontStyle.Plain,
                    },

                    new Label
                    {
                        Rect = new Rect(220, 400, 360, 66),
                        GetText = c => payload.Error == PaymentError.ChargingOnSatelliteRejected ? c.Messages.Duo_PaymentTroubleshootRetryButton : c.Messages.Duo_PaymentTroubleshootOkButton,
                        Style = FontStyle.Title,
                        Flags = LabelFlags.WhiteButton,
                        Colour = Colour.Black,
                        Id = ConfirmButtonId,
                    },
                }, ButtonFlags.None);
            // ButtonFlags.None leaves no back button, so this mapping is the only exit. The
            // notification is sent before BackFromPopup, so the payment side learns of the close
            // before the screen goes away.
            Map(ConfirmButtonId, () =>
            {
                CommHandler.Notify<UserClosedPaymentUiEvent>(AppId, new UserClosedPaymentUiEvent());
                BackFromPopup();
            });
        }

        /// <summary>
        /// The timeout case casts payload to PaymentConnectorData to show the payment code, so a
        /// timeout error must come with that subtype or the cast throws when the title is rendered.
        /// Any unlisted error shows a fallback naming the enum value.
        /// </summary>
        private string GetTitle(PaymentErrorData payload, Culture culture)
            => payload.Error switch
            {
                PaymentError.ChargingOnSatelliteMissing  => culture.Messages.Duo_PaymentChargingStartedOnSatelliteMissing,
                PaymentError.ChargingOnSatelliteTimeout  => string.Format(culture.Messages.Duo_PaymentChargingStartedOnSatelliteTimeout, ((PaymentConnectorData)payload).PaymentCode),
                PaymentError.ChargingOnSatelliteRejected => culture.Messages.Duo_PaymentChargingStartedOnSatelliteRejected,
                _                                        => $"Missing message for [{payload.Error}]",
            };

        /// <summary>
        /// Mirrors the cases in GetTitle, but no case inserts data, so no cast is needed here.
        /// </summary>
        private string GetText(PaymentErrorData payload, Culture culture)
            => payload.Error switch
            {
                PaymentError.ChargingOnSatelliteMissing  => culture.Messages.Duo_PaymentChargingStartedOnSatelliteMissingText,
                PaymentError.ChargingOnSatelliteTimeout  => culture.Messages.Duo_PaymentChargingStartedOnSatelliteTimeoutText,
                PaymentError.ChargingOnSatelliteRejected => culture.Messages.Duo_PaymentChargingStartedOnSatelliteRejectedText,
                _                                        => $"Missing message for [{payload.Error}]",
            };
    }
}
