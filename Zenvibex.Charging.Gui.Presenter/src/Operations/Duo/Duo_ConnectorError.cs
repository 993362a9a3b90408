/*
 * Shows a fixed faulted-status screen for one EVSE, with the fault description in red, a support
 * button and a language button. The EVSE id comes from the payload and is handed on to the support
 * page. The fault text is looked up from fresh charger data each time the label's text is
 * produced. After 60 seconds without input the screen goes back to the previous controller.
 */
using System;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Presenter.Operations.Misc;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Duo_ConnectorError : MinimalScreenController, ICanGoBack
    {
        private const int SupportButtonId = 1;
        private const int ChangeLanguageId = 2;

        public ScreenController PreviousController { get; set; }

        public Duo_ConnectorError(ScreenControllerParams args) 
            : base(args)
        {
            var data = args.Payload as EvseGuiTriggerData;
            // Without an EvseGuiTriggerData payload the screen uses EVSE 1 rather than failing.
            var evseId = data?.EvseId ?? 1;
            // The state is fixed to InFault instead of read from live data, so the title shows the
            // faulted status whatever the EVSE currently reports.
            var statusText = Duo_ConnectorStatus.TextForEvseState(EvseState.InFault);

            Screen = new ScreenDefinition(
                "g6p/plain",
                null,
                new Label[]
                {
                    new Label
                    {
                        Rect = new Rect(30, 20, 680, 40),
                        GetText = c => string.Format(c.Messages.Duo_ConnectorStatusTitle, evseId, statusText(c)),
                        Style = FontStyle.Title,
                    },
                    new Label
                    {
                        Rect = new Rect(30, 100, 680, 300),
                        GetText = c =>
                        {
                            // Charger data is fetched inside GetText, so each evaluation of the
                            // text shows the current fault rather than the one present at
                            // construction.
                            var chargerData = CommHandler.GetChargerData();
                            return InFaultController.GetFaultText(c, chargerData, evseId);
                        },
                        Style = FontStyle.Title,
                        Colour = Colour.Red
                    },
                    new Label
                    {
                        Rect = new Rect(220, 400, 360, 66),
                        GetText = c => c.Messages.Duo_ConnectorStatusSupportButton,
                        Style = FontStyle.Title,
                        Flags = LabelFlags.GreyButton,
                        Id = SupportButtonId
                    },
                    new Label
                    {
                        Rect = GuiConst.ChangeLanguageLabelRect,
                        GetText = c => c.Messages.LangCode.ToUpper(),
                        Id = ChangeLanguageId
                    }
                },
                ButtonFlags.Back | ButtonFlags.ChangeLanguage);

            MapToTransition(SupportButtonId, "Duo_SupportPage", UiLevel.Level2, new EvseGuiTriggerData(evseId));
            MapToTransition(ChangeLanguageId, nameof(LanguageScreenController), UiLevel.Level2, null);
            
            Timeout = TimeSpan.FromSeconds(60);
            TimeoutAction = Back;
        }
    }
}
