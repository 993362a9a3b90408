/*
 * Shows one fixed message while an authorisation response is awaited. It offers no buttons and
 * maps no actions or timeout action of its own.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_WaitingForAuthResponse: MinimalScreenController
	{
		public Duo_WaitingForAuthResponse(ScreenControllerParams args): base(args)
		{
			Screen = new ScreenDefinition("g6p/plain", null, new Label[]
			{
				new()
				{
					Rect = new Rect(50, 210, 700, 160),
					GetText = c => c.Messages.Duo_WaitingForAuthResponse,
					Style = FontStyle.Title,
				},
			}, ButtonFlags.None);
		}
	}
}
