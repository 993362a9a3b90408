using System;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	/// <summary>
	/// Asks the user to confirm stopping the session on one EVSE.
	/// </summary>
	internal class Duo_Stop : MinimalScreenController, ICanGoBack
	{
		/// <summary>
		/// ID of the button that confirms the decision to stop associated with this controller
		/// </summary>
		private const int StopButtonId = 1;

		/// <summary>
		/// The EVSE ID related to this controller
		/// </summary>
		private readonly int _evseId;


		/// <summary>
		/// The screen controller from which this one was opened
		/// </summary>
		public ScreenController PreviousController { get; set; }


		public Duo_Stop(ScreenControllerParams args): base(args)
		{
			// Without an EVSE payload, EVSE 1 is assumed, both for the question text and for the
			// stop request.
			_evseId = args.Payload is EvseGuiTriggerData guiTrigger ? guiTrigger.EvseId : 1;
			Screen = new ScreenDefinition("g6p/plain", null, new[]
			{
				new Label
				{
					Rect = GuiConst.CentreRect,
					GetText = c => string.Format(c.Messages.Duo_StopQuestion, _evseId),
					Style = FontStyle.Title,
				},
				new Label
				{
					Rect  = new Rect(220, 400, 360, 66),
					GetText = c => c.Messages.Duo_StopButton,
					Style = FontStyle.Title,
					Flags = LabelFlags.WhiteButton,
					Colour = Colour.Black,
					Id = StopButtonId,
				},
			}, ButtonFlags.Back | ButtonFlags.ChangeLanguage);
			// A timeout cancels and never stops the session; only the explicit button sends the
			// stop request.
			TimeoutAction = Cancel;
			Map(StopButtonId, StopCharging);
			Map(ButtonFlags.Back, Cancel);
		}


		private void StopCharging()
		{
			CommHandler.Notify(AppId, new StopChargingUiEvent(_evseId));
		}

		private void Cancel()
		{
			// Marked internal, so the cancel is handled as coming from the GUI itself rather than
			// from an outside trigger.
			CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.Cancel) { IsInternal = true });
		}
	}
}
