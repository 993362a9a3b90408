/*
 * Shows the app login screen for one EVSE: a title, the EVSE code as a QR code and as text, and a
 * support button. The button opens the help screen as a modal and passes a HelpScreenData payload
 * with a help title, help text and the configured list of supported apps. When the screen times
 * out it goes back.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_LoginApp : MinimalScreenController, ICanGoBack
	{
		private const int HelpButtonId = 1;

		public Duo_LoginApp(ScreenControllerParams args) : base(args)
		{
			var payload = (EvseGuiTriggerData)args.Payload;
			// The settings object is captured by the supported-apps label, so its value is read
			// each time that label is rendered.
			var settings = GuiSettingsProvider.Settings;
			var evseSettings = settings.Evses.GetEvseById(payload.EvseId);
			var evseCode = evseSettings.EvseCode;

			Screen = new ScreenDefinition(
				"g6p/plain",
				"g6p/howToUseQRCode",
				new[]
				{
					new Label
					{
						Rect = new Rect(20, 20, 760, 40),
						GetText = c => c.Messages.Duo_LoginAppTitle,
						Style = FontStyle.Title,
					},
					new Label
					{
						Rect = new Rect(472, 155, 140, 140),
						GetText = _ => evseCode,
						Kind = LabelKind.QR
					},
					new Label
					{
						Rect = new Rect(20, 340, 760, 400),
						GetText = _ => evseCode,
					},
					new Label
					{
						Rect = new Rect(220, 400, 360, 66),
						GetText = c => c.Messages.Duo_ConnectorStatusSupportButton,
						Style = FontStyle.Title,
						Flags = LabelFlags.GreyButton,
						Id = HelpButtonId
					}
				},
				ButtonFlags.Back);

			TimeoutAction = Back;

			// The help labels travel as the transition payload; this controller does not draw them
			// itself.
			MapToTransition(HelpButtonId, "HelpScreenController", UiLevel.Modal, new HelpScreenData
			{
				Labels = new Label[]
				{
					new Label
					{
						Rect = new Rect(20, 20, 760, 40),
						GetText = c => c.Messages.Duo_LoginAppHelpTitle,
						Style = FontStyle.Title,
					},
					new Label
					{
						Rect = new Rect(40, 160, 720, 400),
						GetText = c => c.Messages.Duo_LoginAppHelpText,
						Alignment = Alignment.Left,
					},
					new Label
					{
						Rect = new Rect(40, 265, 720, 400),
						GetText = _ => settings.Authorization.Login.SupportedApps,
						Alignment = Alignment.Left,
					}
				}
			});
		}

		public ScreenController PreviousController { get; set; }
	}
}
