/*
 * Shows a waiting screen with a title while the vehicle is awaited. Its back-from-popup button
 * cancels the authorisation by notifying the application.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_WaitingVehicle: MinimalScreenController
	{
		public Duo_WaitingVehicle(ScreenControllerParams args): base(args)
		{
			Screen = new ScreenDefinition("g6p/plain",
				"g6p/waitingResponse",
				new[]
				{
					new Label
					{
						Rect = new Rect(20, 320, 760, 40),
						GetText = c => c.Messages.Duo_WaitingVehicleTitle,
						Style = FontStyle.Title,
					},
				},
				ButtonFlags.BackFromPopup);
			Map(ButtonFlags.BackFromPopup, CancelAuthorisation);
		}


		private void CancelAuthorisation()
		{
			// Cancelling is reported as removal of the physical token rather than as a separate
			// cancel trigger.
			var triggerEvt = new GuiTriggerEvent(GuiTrigger.PhysicalTokenRemoved);
			CommHandler.Notify(AppId, triggerEvt);
		}
	}
}
