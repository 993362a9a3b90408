/*
 * Prompts the user to connect the vehicle, and puts the EVSE id in the title when the payload
 * carries one. Closing the popup and timing out both send a CancelAuthorisation trigger through
 * the comm handler, so the pending authorisation is dropped either way.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Duo_ConnectVehicle : MinimalScreenController
    {
        public Duo_ConnectVehicle(ScreenControllerParams args)
            : base(args)
        {
            // A payload that is not EvseGuiTriggerData gives null here, and the title falls back
            // to the text without a connector number.
            var data = args.Payload as EvseGuiTriggerData;

            Screen = new ScreenDefinition(
                "g6p/plain",
                "g6p/connectSocket2",
                new List<Label>
                {
                    new Label()
                    {
                        Rect = new Rect(20, 320, 760, 40),
                        GetText = c => data != null ? string.Format(c.Messages.Duo_ConnectVehicleTitleWithConnector, data.EvseId) : c.Messages.Duo_ConnectVehicleTitle,
                        Style = FontStyle.Title
                    }
                },
                ButtonFlags.BackFromPopup);

            TimeoutAction = CancelAuthorisation;
            Map(ButtonFlags.BackFromPopup, CancelAuthorisation);
        }

        private void CancelAuthorisation()
        {
            var request = new GuiTriggerEvent(GuiTrigger.CancelAuthorisation);
            CommHandler.Notify(AppId, request);
        }
    }
}
