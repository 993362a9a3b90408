/*
 * Confirmation screen for stopping the charge: OK sends a stop request for EVSE 1, while Back or a
 * timeout sends an internal cancel trigger.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    internal class Charging_StopController : MinimalScreenController, ICanGoBack
    {
        public ScreenController PreviousController { get; set; }

        public Charging_StopController(ScreenControllerParams args)
            : base(args)
        {
            Screen = new ScreenDefinition("g7/plain", null, new[]
            {
                new Label { GetText = c => c.Messages.Charging_Stop, Style = FontStyle.Title },
            }, ButtonFlags.Ok | ButtonFlags.Back);

            // A timeout counts as declining, not as confirming the stop.
            TimeoutAction = Cancel;

            Map(ButtonFlags.Ok, StopCharging);
            Map(ButtonFlags.Back, Cancel);
        }

        private void StopCharging()
        {
            // Stays on this screen after notifying; no trigger is sent from here.
            CommHandler.Notify(AppId, new StopChargingUiEvent(evseId: 1));
        }

        private void Cancel()
        {
            CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.Cancel) { IsInternal = true });
        }
    }
}
