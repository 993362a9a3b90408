/*
 * Shows a support page for one EVSE with a title, the configured support contact, the connector
 * ID, and the configured support page as both text and a QR code. The screen is built once in the
 * constructor, and a timeout goes back to the previous screen.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_SupportPage : MinimalScreenController, ICanGoBack
	{
		/// <summary>
		/// The screen controller from which this one was opened
		/// </summary>
		public ScreenController PreviousController { get; set; }


		public Duo_SupportPage(ScreenControllerParams args)
			: base(args)
		{
			var settings = GuiSettingsProvider.Settings.Authorization;
			// Falls back to EVSE 1 when the payload is not an EvseGuiTriggerData, including when
			// it is null.
			var evseId = args.Payload is EvseGuiTriggerData guiTrigger ? guiTrigger.EvseId : 1;
			// The connector ID caption and its number share one rectangle, one aligned left and
			// one right, so they read as a single row.
			Screen = new ScreenDefinition("g6p/help", null, new Label[]
			{
				new()
				{
					Rect = new Rect(20, 20, 760, 40),
					GetText = c => c.Messages.Duo_SupportTitle,
					Style = FontStyle.Title,
				},
				new()
				{
					Rect = new(40, 100, 720, 400),
					GetText = _ => settings.SupportContact,
					Alignment = Alignment.Centre,
					Style = FontStyle.Data,
				},
				new()
				{
					Rect = new(40, 205, 720, 400),
					GetText = c => c.Messages.Duo_SupportConnectorID,
					Alignment = Alignment.Left,
					Style = FontStyle.Title,
				},
				new()
				{
					Rect = new(40, 205, 720, 400),
					GetText = _ => $"{evseId}",
					Alignment = Alignment.Right,
					Style = FontStyle.Title,
				},
				new()
				{
					Rect = new(40, 265, 720, 400),
					GetText = _ => settings.Login.SupportPage,
					Alignment = Alignment.Centre,
				},
				new()
				{
					Rect = new(665, 350, 100, 100),
					GetText = _ => settings.Login.SupportPage,
					Kind = LabelKind.QR,
				},
			}, ButtonFlags.Back);
			TimeoutAction = Back;
		}
	}
}
