/*
 * Screen saver for a two-EVSE charger. It shows a title over a background picked from the states
 * of EVSE 1 and EVSE 2, refreshed by OnStatusUpdate on a timer that Activate sets to a one-second
 * interval. A tap on blank space runs ShowVendorLogo, which replaces the screen with an animated
 * logo, resets the same timer to ScreenTimeout with CloseScreenSaver as its action, and remaps a
 * blank tap to close the screen saver as well. _screenLock guards changes to Screen made by the
 * status update and by the logo swap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class ScreenSaverController : MinimalScreenController
	{
		private static readonly TimeSpan AnimationDelay = TimeSpan.FromMilliseconds(100);
		private static readonly TimeSpan ScreenTimeout = TimeSpan.FromMilliseconds(2000);
		private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(1);

		private readonly ScreenControllerTimer _timer;
		private readonly object _screenLock = new object();

		public ScreenSaverController(ScreenControllerParams args)
			: base(args)
		{
			_timer = CreateTimer();

			Screen = new ScreenDefinition("g6p/plain", null,
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(20, 200, 760, 40),
						GetText = c => c.Messages.Duo_ScreenSaverTitle,
						Style = FontStyle.Title,
					},
				},
				ButtonFlags.None);
			MapBlank(ShowVendorLogo);
		}

		public override void Activate()
		{
			base.Activate();
			// The first update runs at once, so the right background shows without waiting one
			// interval.
			OnStatusUpdate();
			_timer.Set(StatusUpdateInterval, OnStatusUpdate, true, false);
		}

		private void OnStatusUpdate()
		{
			try
			{
				var chargerData = CommHandler.GetChargerData();

				var evse1 = chargerData.Evses[1];
				var evse2 = chargerData.Evses[2];

				var nameL = StateToBackgroundName(evse1.EvseState);
				var nameR = StateToBackgroundName(evse2.EvseState);

				// For example, EVSE 1 Charging and EVSE 2 Available give "g6p/charging-available".
				var newBackground = $"g6p/{nameL}-{nameR}";

				lock (_screenLock)
				{
					// Only the first image of the current screen is swapped, so the title label
					// stays as it is.
					Screen.Images[0] = newBackground;
				}

				Render();
			}
			catch (Exception exc)
			{
				// If any step fails, such as a missing Evses key, the error is logged, the
				// background stays as it was and no render happens.
				_log.Error(exc, "");
			}
		}

		private static string StateToBackgroundName(Zenvibex.Charging.Common.BE.EvseState state)
		{
			// Preparing shares the Available picture. The four active or suspended states share
			// "charging", and every state not listed here, such as a fault, falls to "faulted".
			switch (state)
			{
				case Zenvibex.Charging.Common.BE.EvseState.Available:
					return "available";

				case Zenvibex.Charging.Common.BE.EvseState.Reserved:
					return "reserved";

				case Zenvibex.Charging.Common.BE.EvseState.Preparing:
					return "available";

				case Zenvibex.Charging.Common.BE.EvseState.Finishing:
				case Zenvibex.Charging.Common.BE.EvseState.SuspendedEVSE:
				case Zenvibex.Charging.Common.BE.EvseState.SuspendedEV:
				case Zenvibex.Charging.Common.BE.EvseState.Charging:
					return "charging";

				default:
					return "faulted";
			}
		}

		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		private void ShowVendorLogo()
		{
			var images = new List<string>();
			// When a vendor image file exists, it becomes a single frame embedded as a base64 data
			// URI. Otherwise there are 24 frames, logo0 through logo7 followed by 16 more of
			// logo7, shown 100 ms apart.
			if (System.IO.File.Exists("state/zenvibex/Vendor.png"))
			{
				var fs = System.IO.File.ReadAllBytes("state/zenvibex/Vendor.png");
				var img = $"data://{Convert.ToBase64String(fs)}";
				images.Add(img);
			}
			else
			{
				for (int i = 0; i < 8; i++)
				{
					images.Add($"g6p/logo{i}");
				}
				for (int i = 0; i < 16; i++)
				{
					images.Add($"g6p/logo7");
				}
			}

			// The same timer that drove the status updates is now set to ScreenTimeout with
			// CloseScreenSaver.
			_timer.Set(ScreenTimeout, CloseScreenSaver, false, true);

			lock (_screenLock)
			{
				// The logo screen has no labels and only the image list, unlike the title screen
				// it replaces.
				Screen = new ScreenDefinition
				{
					Images = images,
					AnimationDelay = AnimationDelay,
				};
			}
			MapBlank(CloseScreenSaver);
			Render();
			// The backlight is switched on so the logo can be seen.
			Backlight.SetOn();
		}
	}
}
