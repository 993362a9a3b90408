/*
 * Shows a centred message saying the connector is reserved by another user. It offers no buttons
 * and sets no timeout action here.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_ReservedByAnotherUser : MinimalScreenController
	{
		public Duo_ReservedByAnotherUser(ScreenControllerParams args) : base(args)
		{
			Screen = new ScreenDefinition(
				"g6p/plain",
				null,
				new[]
				{
					new Label
					{
						Rect = GuiConst.CentreRect,
						GetText = c => c.Messages.Duo_ReservedByAnotherUser,
						Style = FontStyle.Title,
					}
				},
				ButtonFlags.None);
		}
	}
}
