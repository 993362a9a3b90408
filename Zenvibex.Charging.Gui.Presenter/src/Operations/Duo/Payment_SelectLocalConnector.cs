/*
 * Offers the two local connectors as buttons, along with icons, a language button and, when
 * pricing is configured, a pricing button. Picking a connector checks the charger data. If a cable
 * is already in that EVSE, a card preauthorization request is sent for this charge point's
 * friendly code and that connector. Otherwise the UI moves to Payment_ConnectVehicle with the EVSE
 * id. Timeout calls Back.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Payment_SelectLocalConnector : MinimalScreenController, ICanGoBack
    {
        /// <summary>
        /// Required by ICanGoBack; this class only exposes it.
        /// </summary>
        public ScreenController PreviousController { get; set; }

        /// <summary>
        /// Label Ids; each Map or MapToTransition call below pairs one of these with the label
        /// carrying the same Id.
        /// </summary>
        const int PricingButtonId = 1;
        const int ChargeOnConnector1 = 2;
        const int ChargeOnConnector2 = 3;
        const int ChangeLanguageId = 4;

        public Payment_SelectLocalConnector(ScreenControllerParams args) : base(args)
        {
            var config = GuiSettingsProvider.Settings;

            Screen = new ScreenDefinition(
                "g6p/plain",
                null,
                new List<Label>
                {
                    new Label()
                    {
                        Rect = new Rect(20, 20, 760, 40),
                        GetText = c => c.Messages.Duo_PaymentSelectLocalConnectorTitle,
                        Style = FontStyle.Title,
                    },
                    new Label()
                    {
                        Rect = new Rect(20, 120, 360, 100),
                        Kind = LabelKind.Icon,
                        GetText = _ => "g6p/connectSocket1",
                    },
                    new Label()
                    {
                        Rect = new Rect(420, 120, 360, 100),
                        Kind = LabelKind.Icon,
                        GetText = _ => "g6p/connectSocket2",
                    },
                    new Label()
                    {
                        Rect = new Rect(20, 320, 355, 66),
                        GetText = c => string.Format(c.Messages.Duo_Connector, 1),
                        Flags = LabelFlags.WhiteButton,
                        Style = FontStyle.Title,
                        Colour = Colour.Black,
                        Id = ChargeOnConnector1,
                    },
                    new Label()
                    {
                        Rect = new Rect(420, 320, 355, 66),
                        GetText = c => string.Format(c.Messages.Duo_Connector, 2),
                        Flags = LabelFlags.WhiteButton,
                        Style = FontStyle.Title,
                        Colour = Colour.Black,
                        Id = ChargeOnConnector2,
                    },
                    new Label
                    {
                        Rect = GuiConst.ChangeLanguageLabelRect,
                        GetText = k => k.Messages.LangCode.ToUpper(),
                        Id = ChangeLanguageId
                    },
                }, ButtonFlags.Back | ButtonFlags.ChangeLanguage);

            // && binds tighter than ||, so the button appears when both Text and Url are set, or
            // when Items is set regardless of them. Example: Text set, Url null, Items null shows
            // no button. In that case the PricingButtonId mapping below is still registered, but
            // no label carries that Id.
            if (config.Payment.Pricing.Text != null && config.Payment.Pricing.Url != null || config.Payment.Pricing.Items != null)
            {
                Screen.Labels.Add(new Label
                {
                    Rect = new Rect(220, 400, 360, 66),
                    GetText = c => c.Messages.Duo_LoginPricingButton,
                    Style = FontStyle.Title,
                    Flags = LabelFlags.GreyButton,
                    Id = PricingButtonId,
                });
            }
            TimeoutAction = Back;
            Map(ChargeOnConnector1, () => ToLocalCharging(1));
            Map(ChargeOnConnector2, () => ToLocalCharging(2));
            MapToTransition(PricingButtonId, "Duo_Pricing", Level);
            MapToTransition(ChangeLanguageId, "LanguageScreenController", UiLevel.Welcome);
        }

        /// <summary>
        /// evseId is 1 or 2 from the button mappings. It is used directly as the Evses index and,
        /// as a string, for the connector code "1" or "2".
        /// </summary>
        private void ToLocalCharging(int evseId)
        {
            if (CommHandler.GetChargerData().Evses[evseId].IsCableInCharger)
            {
                var data = GuiSettingsProvider.Settings;
                
                // No transition follows the request in this method; the screen stays as it is
                // after sending.
                CommHandler.Notify<PaymentPreauthorizationRequest>(AppId, new PaymentPreauthorizationRequest()
                {
                    ChargerCode   = data.Gui.ChargePointFriendlyCode,
                    ConnectorCode = evseId.ToString(),
                    IsAcCharger   = true
                });
            }
            else
            {
                // The EVSE id travels in EvseGuiTriggerData, the same payload type that
                // Payment_SatelliteInstructions reads EvseId from.
                TransitionTo("Payment_ConnectVehicle", UiLevel.Navigational, new EvseGuiTriggerData(evseId));
            }
        }

    }
}
