/*
 * Shows RFID login help: a title, instruction text, and the configured support page as centred
 * text and as a QR code. When the screen times out it goes back.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_LoginRfid : MinimalScreenController, ICanGoBack
	{
		public Duo_LoginRfid(ScreenControllerParams args) : base(args)
		{
			var settings = GuiSettingsProvider.Settings;
			// The value is read once here, so both labels show the support page as it was when the
			// screen was built.
			var supportPage = settings.Authorization.Login.SupportPage;
			Screen = new ScreenDefinition(
				"g6p/help",
				null,
				new[]
				{
					new Label
					{
						Rect = new Rect(20, 20, 760, 40),
						GetText = c => c.Messages.Duo_LoginRfidTitle,
						Style = FontStyle.Title,
					},
					new Label
					{
						Rect = new Rect(40, 160, 720, 400),
						GetText = c => c.Messages.Duo_LoginRfidText,
						Alignment = Alignment.Left,
					},
					new Label
					{
						Rect = new Rect(40, 265, 720, 400),
						GetText = _ => supportPage,
						Alignment = Alignment.Centre,
					},
					new Label
					{
						Rect = new Rect(665, 350, 100, 100),
						GetText = _ => supportPage,
						Kind = LabelKind.QR
					}
				},
				ButtonFlags.Back);

			TimeoutAction = Back;
		}

		public ScreenController PreviousController { get; set; }
	}
}
