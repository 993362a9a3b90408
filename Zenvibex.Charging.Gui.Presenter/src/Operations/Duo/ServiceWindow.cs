/*
 * Service pages with charger details, chosen by a page number from 1 to 5 that arrives in the
 * ServiceWindowGuiTriggerData payload. The constructor shows a loading text and maps Back and a
 * one-minute timeout to going back. Activate starts a background task that requests
 * SystemInformationScreenResponse for that page. DisplayData then replaces Screen with rows of
 * communication, power or about details, or with a reset or factory-reset confirmation button, and
 * Render draws the result. Each page lays out its rows with a running rowY that grows by a fixed
 * row height, and optional rows push later ones down.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	class ServiceWindow : MinimalScreenController, ICanGoBack
	{
		private readonly int _page;

		public ScreenController PreviousController { get; set; }

		public ServiceWindow(ScreenControllerParams args)
			: base(args)
		{
			// The cast throws InvalidCastException if the payload is a different type. A null
			// payload gives a NullReferenceException when the page is read.
			var payload = (ServiceWindowGuiTriggerData)args.Payload;
			_page = payload.Page;

			Screen = new ScreenDefinition("g6p/plain", null,
				new Label [] {
					new Label
					{
						Rect = new Rect(20, 200, 760, 80),
						Style = FontStyle.Title,
						GetText = c => c.Messages.Duo_Loading,
					}
				},
				ButtonFlags.Back);
			TimeoutAction = Back;
			Timeout = System.TimeSpan.FromMinutes(1);
		}

		public override void Activate()
		{
			base.Activate();

			// Task.Run keeps the await from holding up Activate. The request, DisplayData and
			// Render run on a thread-pool thread, and the loading screen stays until they finish.
			System.Threading.Tasks.Task.Run(async () =>
			{
				SystemInformationScreenResponse systeminformation = await CommHandler.CallAsync<SystemInformationScreenResponse>(AppId, new SystemInformationScreenRequest() { Page = _page });

				// The response is requested and passed for every page, even pages 4 and 5, which
				// build their buttons from the page number alone.
				DisplayData(_page, systeminformation);
				Render();
			});
		}

		private void DisplayData(int page, SystemInformationScreenResponse data)
		{
			// A fresh definition with an empty label list replaces the loading screen but keeps
			// the Back button.
			Screen = new ScreenDefinition("g6p/plain", null,
				new List<Label>(),
				ButtonFlags.Back);

			// If a page's section is null, it falls through to the "Not implemented or no data"
			// label instead of showing empty rows.
			if (page == 1 && data.Communication != null)
			{
				var rowY = 50;
				var leftLabelX = 30;

				// With leftLabelX at 30, values start at x 255 and the connection icons at x 565.
				var valueX = leftLabelX + 225;
				var iconX = leftLabelX + 535;

				var rowHeight = 45;

				// Communication -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(250, rowY, 300, 160),
					Alignment = Alignment.Right,
					GetText = (c) => $"Communication",
					Style = FontStyle.Title,
				});
				// After the title, rowY moves by 80 to 130. Ethernet sits at 130, the MAC address
				// at 175 and Wi-Fi at 220, and each later row is 45 lower.
				rowY += rowHeight + 35;

				// Ethernet -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 200, 160),
					Alignment = Alignment.Right,
					GetText = (c) => $"Ethernet",
				});
				// The GetText lambdas capture data, so each value is read from the response when
				// the label text is fetched, not copied here.
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					Alignment = Alignment.Left,
					GetText = (c) => data.Communication.EthernetIp,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(iconX, rowY, 50, 50),
					GetText = (c) => GetOnOffIcon(data.Communication.EthernetConnected),
					Kind = LabelKind.Icon,
				});
				rowY += rowHeight;
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					Alignment = Alignment.Left,
					GetText = (c) => data.Communication.EthernetMac,
				});
				rowY += rowHeight;

				// Wifi -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 200, 160),
					Alignment = Alignment.Right,
					GetText = (c) => $"Wi-Fi",
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					Alignment = Alignment.Left,
					GetText = (c) => data.Communication.WifiIp,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(iconX, rowY, 50, 50),
					GetText = (c) => GetOnOffIcon(data.Communication.WifiConnected),
					Kind = LabelKind.Icon,
				});
				// The network name and signal row is added only when Wi-Fi is connected. A
				// connected link therefore moves the Mobile and OCPP rows down by 45.
				if (data.Communication.WifiConnected)
				{
					rowY += rowHeight;
					Screen.Labels.Add(new Label
					{
						Rect = new Rect(valueX, rowY, 300, 160),
						Alignment = Alignment.Left,
						GetText = (c) => data.Communication.WifiName,
					});
					Screen.Labels.Add(new Label
					{
						Rect = new Rect(iconX, rowY, 200, 50),
						Alignment = Alignment.Left,
						GetText = (c) => $"({data.Communication.WifiStrength}%)",
					});
				}

				// GSM -------------------
				rowY += rowHeight;
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 200, 160),
					Alignment = Alignment.Right,
					GetText = (c) => $"Mobile",
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					Alignment = Alignment.Left,
					GetText = (c) => data.Communication.GsmIp,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(iconX, rowY, 50, 50),
					GetText = (c) => GetOnOffIcon(data.Communication.GsmConnected),
					Kind = LabelKind.Icon,
				});
				if (data.Communication.GsmConnected)
				{
					rowY += rowHeight;
					// The operator name is cut to its first 16 characters, so a 20-character name
					// shows only its first 16 and a 16-character name shows in full.
					Screen.Labels.Add(new Label
					{
						Rect = new Rect(valueX, rowY, 300, 160),
						Alignment = Alignment.Left,
						GetText = (c) => data.Communication.GsmOperator.Length > 16 ? data.Communication.GsmOperator.Substring(0, 16) : data.Communication.GsmOperator,
					});
					Screen.Labels.Add(new Label
					{
						Rect = new Rect(iconX, rowY, 200, 50),
						Alignment = Alignment.Left,
						GetText = (c) => $"({data.Communication.GsmStrength}dB)",
					});
				}

				// Backend -------------------
				rowY += rowHeight;
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 200, 160),
					Alignment = Alignment.Right,
					GetText = (c) => $"OCPP",
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					Alignment = Alignment.Left,
					GetText = (c) => data.Communication.CentralSystemCommunicationType,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(iconX, rowY, 50, 50),
					GetText = (c) => GetOnOffIcon(data.Communication.CentralSystemConnected),
					Kind = LabelKind.Icon,
				});
			}
			else if (page == 2 && data.Power != null)
			{
				var rowY = 30;

				var leftLabelX = 42;
				// Values start at x 372, right of the 300-wide right-aligned captions that begin
				// at x 42.
				var valueX = leftLabelX + 330;

				var rowHeight = 45;

				// General -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(0, rowY, 700, 160),
					Style = FontStyle.Title,
					GetText = (c) => $"Power",
				});
				// After the title, rowY moves by 65, so the power cluster row sits at 95.
				rowY += rowHeight + 20;

				// Cluster -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 300, 160),
					GetText = (c) => $"Power cluster",
					Alignment = Alignment.Right,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 50, 50),
					GetText = (c) => GetOnOffIcon(data.Power.ClusterConnected),
					Kind = LabelKind.Icon,
				});
				rowY += rowHeight;

				// Max current -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(42, rowY, 300, 160),
					GetText = (c) => $"Max current",
					Alignment = Alignment.Right,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => $"Connector.1: {data.Power.MaxCurrentConn1} A",
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => $"Connector.2: {data.Power.MaxCurrentConn2} A",
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;

				// Max charging current -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(42, rowY, 300, 160),
					GetText = (c) => $"Max charging current",
					Alignment = Alignment.Right,
				});
				// The "0.0" format always shows one decimal place, so 16 prints as "16.0 A".
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => $"Connector.1: {data.Power.MaxChargingCurrentConn1.ToString("0.0")} A",
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => $"Connector.2: {data.Power.MaxChargingCurrentConn2.ToString("0.0")} A",
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;


				// Input voltage -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(42, rowY, 300, 160),
					GetText = (c) => $"Input voltage",
					Alignment = Alignment.Right,
				});

				// The colour is fixed once, when the label is built, while the text comes from
				// GetText. A phase voltage below 100, such as 99, is drawn red, and 100 or more is
				// white.
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => $"L1: {data.Power.L1U} V",
					Colour = data.Power.L1U < 100 ? Colour.Red : Colour.White,
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => $"L2: {data.Power.L2U} V",
					Colour = data.Power.L2U < 100 ? Colour.Red : Colour.White,
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => $"L3: {data.Power.L3U} V",
					Colour = data.Power.L3U < 100 ? Colour.Red : Colour.White,
					Alignment = Alignment.Left,
				});
			}
			else if (page == 3 && data.About != null)
			{
				var rowY = 50;

				var leftLabelX = 70;
				// With leftLabelX at 70, values start at x 410, and the first row comes 85 below
				// the title at y 135.
				var valueX = leftLabelX + 340;

				var rowHeight = 45;

				Screen.Labels.Add(new Label
				{
					Rect = new Rect(40, rowY, 700, 80),
					Style = FontStyle.Title,
					GetText = (c) => $"About",
				});
				rowY += rowHeight + 40;


				// Model -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 300, 160),
					GetText = (c) => $"Model",
					Alignment = Alignment.Right,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => data.About.Model,
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;

				// Serial -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 300, 160),
					GetText = (c) => $"Serial",
					Alignment = Alignment.Right,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => data.About.Serial,
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;


				// SW -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 300, 160),
					GetText = (c) => $"SW",
					Alignment = Alignment.Right,
				});
				// This value label is 390 wide instead of 300, the widest value field on the page.
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 390, 160),
					GetText = (c) => data.About.SWVersion,
					Alignment = Alignment.Left,
				});
				rowY += rowHeight;

				// HW -------------------
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(leftLabelX, rowY, 300, 160),
					GetText = (c) => $"HW",
					Alignment = Alignment.Right,
				});
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(valueX, rowY, 300, 160),
					GetText = (c) => data.About.HWVersion,
					Alignment = Alignment.Left,
				});
			}
			else if (page == 4)
			{
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(200, 200, 400, 70),
					Flags = LabelFlags.GreyButton,
					GetText = (c) => $"Confirm reset",
					Id = 1,
				});
				// The button's Id 1 is mapped to a reset event with false. Page 5 uses Id 2 with
				// true, and each of these Ids is labelled and mapped only on its own page.
				Map(1, () =>
				{
					CommHandler.Notify(AppId, new ResetUiEvent(false));

				});
			}
			else if (page == 5)
			{
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(200, 200, 400, 70),
					Flags = LabelFlags.GreyButton,
					GetText = (c) => $"Confirm factory reset",
					Id = 2,
				});

				Map(2, () =>
				{
					CommHandler.Notify(AppId, new ResetUiEvent(true));
				});
			}
			else
			{
				// Reached for any page number outside 1 to 5, and for pages 1 to 3 when their
				// section of the response is null.
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(20, 200, 700, 100),
					Colour = Colour.Red,
					GetText = (c) => $"Not implemented or no data",
				});
			}
		}

		/// <summary>
		/// Returns the icon path for a connection state: "g6p/on" when connected, otherwise
		/// "g6p/off".
		/// </summary>
		private static string GetOnOffIcon(bool on)
		{
			return on ? "g6p/on" : "g6p/off";
		}
	}
}
