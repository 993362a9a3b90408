/*
 * Lists prices under a title. If tariff items are configured, each one gets a row with its
 * localized name on the left and its formatted rate on the right. Otherwise, if both text and URL
 * are set, the screen shows the text, the URL as text and the URL as a QR code. Each is formatted
 * with the language id. If neither case applies, only the title appears.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_Pricing : MinimalScreenController, ICanGoBack
	{
		public Duo_Pricing(ScreenControllerParams args) : base(args)
		{
			Screen = new ScreenDefinition(
				"g6p/plain",
				null,
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(20, 20, 760, 40),
						GetText = c => c.Messages.Duo_PricesTitle,
						Style = FontStyle.Title,
					},
				},
				ButtonFlags.Back);

			TimeoutAction = BackFromPopup;

			var pricing = GuiSettingsProvider.Settings.Payment.Pricing;
			// Items takes precedence, and the return skips the text and URL block.
			if (pricing.Items != null)
			{
				var offset = 120;
				foreach (var tariff in pricing.Items)
				{
					Screen.Labels.Add(new Label
					{
						Rect = new Rect(50, offset, 700, 40),
						GetText = c => tariff.Name.Get(c.Id),
						Alignment = Alignment.Left,
					});

					Screen.Labels.Add(new Label
					{
						Rect = new Rect(50, offset, 700, 40),
						GetText = c => string.Format(c.Format, c.Messages.Duo_PricesRate, tariff.RateWithVAT, tariff.Unit),
						Alignment = Alignment.Right
					});

					offset += 60;
				}

				return;
			}

			if (pricing.Text != null && pricing.Url != null)
			{
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(40, 120, 720, 200),
					GetText = c => string.Format(pricing.Text.Get(c.Id), c.Id),
					Alignment = Alignment.Left
				});

				Screen.Labels.Add(new Label
				{
					Rect = new Rect(120, 360, 540, 100),
					GetText = c => string.Format(pricing.Url, c.Id),
					Style = FontStyle.Toggle,
					Alignment = Alignment.Right
				});

				Screen.Labels.Add(new Label
				{
					Rect = new Rect(680, 360, 100, 100),
					GetText = c => string.Format(pricing.Url, c.Id),
					Kind = LabelKind.QR
				});
			}
		}

		public ScreenController PreviousController { get; set; }
	}
}
