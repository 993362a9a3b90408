using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	/// <summary>
	/// This is a screen controller dedicated for providing help information under any kind of error triggered by the
	/// user. When the controller is started it draws a help screen. The exact content of the help is sent from the
	/// screen controller that is requesting the help (i.e. using a message).
	/// </summary>
	internal class HelpScreenController : MinimalScreenController
	{
		/// <summary>
		/// Content comes fully from the requesting controller.
		/// </summary>
		public HelpScreenController(ScreenControllerParams args): base(args)
		{
			// The payload must be HelpScreenData; any other payload throws here, and a null
			// payload throws when Labels is read.
			var payload = (HelpScreenData)args.Payload;
			Screen = new ScreenDefinition("g6p/help", null, payload.Labels, ButtonFlags.BackFromPopup);
			TimeoutAction = BackFromPopup;
		}
	}
}
