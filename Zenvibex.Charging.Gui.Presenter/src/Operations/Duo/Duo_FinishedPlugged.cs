/*
 * Shows the session summary after charging: energy delivered, session duration and, when the most
 * recent session on this EVSE looks card-paid, an invoice link plus a QR code for it. The EVSE
 * snapshot is read once at construction, so the figures do not update afterwards. Back and timeout
 * both raise an internal ContinueFromSessionCompletion trigger, and the language button opens the
 * language screen.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using System.Linq;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Duo_FinishedPlugged : MinimalScreenController
    {
        private const int ChangeLanguageId = 1;

        public Duo_FinishedPlugged(ScreenControllerParams args)
            : base(args)
        {
            {
                // This is a direct cast, so the payload must be EvseGuiTriggerData, and its EVSE
                // id must exist in the charger data.
                var data = (EvseGuiTriggerData)args.Payload;
                var cd = CommHandler.GetChargerData();
                var evse = cd.Evses[data.EvseId];

                // A missing end time is filled with the current UTC time on the snapshot. The
                // duration label below reads EndTime.Value and would throw on null.
                if (evse.EndTime == null)
                {
                    evse.EndTime = System.DateTime.UtcNow;
                }

                // paid with credit card?
                bool wasPaidWithCC = WasLastSessionPaidWithCreditCard(data.EvseId);
                // The invoice endpoint is read whether or not it is needed. It only reaches the
                // screen when wasPaidWithCC is true.
                var invoiceUrl = GuiSettingsProvider.Settings.Payment.CreditCard.InvoiceEndpoint;

                // With card payment the text block moves up 40 px and its caption column moves
                // right 210 px, which clears the 200 px QR code at x=40. For example, the energy
                // caption moves from (50,200) to (260,160). The value columns at x=400 move only
                // vertically.
                int yOffset = wasPaidWithCC ? -40 : 0;
                int cardPaymentOffset = wasPaidWithCC ? 210 : 0;

                Screen = new ScreenDefinition(
                    "g6p/plain",
                    null,
                    new List<Label>
                    {
                        new Label()
                        {
                            Rect = GuiConst.CentreRect,
                            GetText = c => c.Messages.Duo_FinishedTitle,
                            Style = FontStyle.Title
                        },
                        new Label()
                        {
                            Rect = new Rect(50 + cardPaymentOffset, 200 + yOffset, 460, 40),
                            GetText = c => c.Messages.Duo_FinishedEnergyConsumed,
                            Alignment = Alignment.Left
                        },
                        new Label()
                        {
                            Rect = new Rect(400, 200 + yOffset, 350, 40),
                            GetText = c => string.Format(c.Format, "{0:0.0} kWh", evse.Energy),
                            Alignment = Alignment.Right
                        },
                        new Label()
                        {
                            Rect = new Rect(50 + cardPaymentOffset, 260 + yOffset, 460, 40),
                            GetText = c => c.Messages.Duo_FinishedSessionTime,
                            Alignment = Alignment.Left
                        },
                        new Label()
                        {
                            Rect = new Rect(400, 260 + yOffset, 350, 40),
                            GetText = Label.TextFuncFrom(evse.EndTime.Value - evse.StartTime),
                            Alignment = Alignment.Right
                        },
                        // card payment  text
                        new Label()
                        {
                            Rect = new Rect(50 + cardPaymentOffset, 320 + yOffset, 700 - cardPaymentOffset, 40),
                            GetText = c => wasPaidWithCC ? string.Format(c.Messages.Duo_PaymentInvoiceUrl, invoiceUrl) : "",
                            Alignment = Alignment.Left
                        },

                        // Buttons
                        new Label()
                        {
                            Rect = GuiConst.ChangeLanguageLabelRect,
                            GetText = c => c.Messages.LangCode.ToUpper(),
                            Id = ChangeLanguageId
                        }
                    },
                    ButtonFlags.Back | ButtonFlags.ChangeLanguage);

                // The QR label is appended after the list is built, so it exists only for card
                // payments. It encodes the same endpoint that the invoice text shows.
                if (wasPaidWithCC)
                {
                    // invoice url QR code
                    Screen.Labels.Add(new Label
                    {
                        Rect = new Rect(40, 170, 200, 200),
                        GetText = _ => invoiceUrl,
                        Kind = LabelKind.QR
                    });
                }
            }

            // Back and timeout share Next, which hands control on through the comm handler.
            TimeoutAction = Next;
            Map(ButtonFlags.Back, Next);

            MapToTransition(ChangeLanguageId, nameof(LanguageScreenController), UiLevel.Level2, null);
        }

        private void Next()
        {
            CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.ContinueFromSessionCompletion) { IsInternal = true });
        }

        /// <summary>
        /// Picks the newest session for this connector, sorted by chargingEndedTime descending,
        /// with the lookup bounded by a date one day back. The EVSE id from the payload is passed
        /// as the connector id. With no matching session the result is false.
        /// </summary>
        private bool WasLastSessionPaidWithCreditCard(int connectorId)
        {
            var repo = ChargingSessionRepositoryFactory.Create();
            var lastSession = repo.ListChargingSessions(
                connectorId,
                default,
                default,
                default,
                default,
                default,
                System.DateTime.Now.AddDays(-1), // used to speed up the lookup in database, since otherwise it should go through the whole list.
                default,
                default,
                default,
                default,
                default,
                "chargingEndedTime",
                OrderDirection.Descending,
                default,
                default).FirstOrDefault();

            if (lastSession == null)
            {
                return false;
            }

            // A card payment is recognised by the identification code containing "nfcpay",
            // case-insensitive. A null code counts as not paid by card.
            if (lastSession.IdentificationCode != null && lastSession.IdentificationCode.ToLower().Contains("nfcpay"))
            {
                return true;
            }

            return false;
        }
    }
}
