/*
 * Shows a message that a reboot is in progress, with no buttons. The controller is flagged as a
 * reboot controller.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_Reboot : MinimalScreenController
	{
		public Duo_Reboot(ScreenControllerParams args) : base(args)
		{
			IsRebootController = true;

			Screen = new ScreenDefinition(
				"g6p/plain",
				null,
				new[]
				{
					new Label
					{
						Rect = new Rect(20, 200, 760, 80),
						GetText = c => c.Messages.Duo_RebootInProgress,
						Style = FontStyle.Title,
					},
				},
				ButtonFlags.None);
		}
	}
}
