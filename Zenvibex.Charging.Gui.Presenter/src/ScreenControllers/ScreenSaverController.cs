/*
 * Runs the idle screen saver for EVSE 1: on activation it reads charger data at once, arms a
 * two-second timer for further reads, maps the EVSE state plus the GUI flavour and charging mode
 * to a background, icon and title, and redraws. The action registered through MapBlank swaps the
 * whole screen for a vendor logo animation. It then points the same timer at CloseScreenSaver and
 * remaps the blank action to close as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    internal class ScreenSaverController : MinimalScreenController
    {
        private static readonly TimeSpan AnimationDelay = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan ScreenTimeout = TimeSpan.FromMilliseconds(2000);
        private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(2);
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// One timer serves both roles: status polling set in Activate and the close delay set in
        /// ShowVendorLogo.
        /// </summary>
        private readonly ScreenControllerTimer _timer;

        public ScreenSaverController(ScreenControllerParams args) : base(args)
        {
            _timer = CreateTimer();
            // The first image and first label are placeholders: DisplayData overwrites Images[0]
            // and Labels[0].GetText on each update, so both must stay at index 0.
            Screen = new ScreenDefinition("g7/plain", null, new[]
            {
                new Label
                {
                    GetText = c => "",
                    Style = FontStyle.Title
                },
                new Label
                {
                    Rect = GuiConst.ScreenSaverDetailsRect,
                    GetText = c => c.Messages.ScreenSaver_CloseHint
                }
            });
            MapBlank(ShowVendorLogo);
        }

        public override void Activate()
        {
            base.Activate();
            // Calling OnStatusUpdate directly fills the screen without waiting for the timer.
            OnStatusUpdate();
            _timer.Set(StatusUpdateInterval, OnStatusUpdate, true);
        }

        private void OnStatusUpdate()
        {
            try
            {
                // Only the EVSE with key 1 is shown; a missing key throws KeyNotFoundException,
                // which, like any other failure here, is logged instead of escaping the timer
                // callback.
                Dictionary<int, EvseData> evses = CommHandler.GetChargerData().Evses;
                DisplayData(evses[1]);
                Render();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        private void DisplayData(EvseData data)
        {
            ScreenData d = GetScreenData(data);
            Screen.Images[0] = d.Image;
            Screen.Labels[0].GetText = d.Text;

            // An empty icon keeps the icon already on screen.
            if (!string.IsNullOrEmpty(d.Icon))
            {
                Screen.Icon = d.Icon;
            }
            Render();
        }

        /// <summary>
        /// Disabled and Faulted are resolved before settings are read, so they look the same in
        /// every GUI flavour; otherwise public mode wins over interactive. Example: a non-public
        /// flavour with Mode3 turns Preparing into g7/smart with the waiting-vehicle icon via the
        /// guarded case, while Occupied falls through to the plain case and shows the
        /// smart-charging icon.
        /// </summary>
        private static ScreenData GetScreenData(EvseData data)
        {
            switch (data.EvseState)
            {
                case EvseState.Disabled:
                    return new ScreenData("g7/error", "g7/cross", c => c.Messages.ScreenSaver_OutOfOperation);
                case EvseState.Faulted:
                    return new ScreenData("g7/error", "g7/cross", c => c.Messages.ScreenSaver_InFault);
            }

            bool isPublicMode = GuiSettingsProvider.Settings.Gui.GuiFlavour == GuiFlavour.PublicAuthorization;
            bool isInteractive = data.ChargingMode == ChargingMode.Mode3;

            switch (data.EvseState)
            {
                case EvseState.Charging:
                    if (isPublicMode)
                    {
                        return new ScreenData("g7/public", "g7/charging", c => c.Messages.ScreenSaver_ChargingPublic);
                    }
                    else if (isInteractive)
                    {
                        return new ScreenData("g7/smart", "g7/smartCharging", c => c.Messages.ScreenSaver_ChargingInteractive);
                    }
                    else
                    {
                        return new ScreenData("g7/fast", "g7/fastCharging", c => c.Messages.ScreenSaver_ChargingFast);
                    }
                // These guarded cases must stay above the unguarded Occupied and Preparing cases,
                // which would otherwise take every such state.
                case EvseState.Occupied when isPublicMode:
                case EvseState.Preparing when isPublicMode:
                {
                    return new ScreenData("g7/public", "g7/waitingVehicle", c => c.Messages.ScreenSaver_ChargingPublic_Paused);
                }
                case EvseState.Preparing when isInteractive:
                {
                    return new ScreenData("g7/smart", "g7/waitingVehicle", c => c.Messages.ScreenSaver_ChargingPublic_Paused);
                }
                case EvseState.Occupied:
                case EvseState.Preparing:
                {
                    if (isInteractive)
                    {
                        return new ScreenData("g7/smart", "g7/smartCharging", c => c.Messages.ScreenSaver_ChargingInteractive);
                    }

                    return new ScreenData("g7/fast", "g7/waitingVehicle", c => c.Messages.ScreenSaver_ChargingPublic_Paused);
                }

                case EvseState.Finished when isPublicMode:
                    return new ScreenData("g7/public", "g7/tick", c => c.Messages.ScreenSaver_ChargingFinished);

                case EvseState.Finished when isInteractive:
                    return new ScreenData("g7/smart", "g7/tick", c => c.Messages.ScreenSaver_ChargingFinished);

                case EvseState.Finished:
                    return new ScreenData("g7/fast", "g7/tick", c => c.Messages.ScreenSaver_ChargingFinished);

                case EvseState.Reserved:
                    return new ScreenData("g7/reserved", "g7/reserved", c => c.Messages.ScreenSaver_Reserved);

                // Available and any state not listed above show the available screen.
                default:
                    return new ScreenData("g7/available", "g7/touch", c => c.Messages.ScreenSaver_Available);
            }
        }

        private void ShowVendorLogo()
        {
            Screen = new ScreenDefinition
            {
                Images = new List<string>(),
                AnimationDelay = AnimationDelay
            };

            if (File.Exists("state/zenvibex/Vendor.png"))
            {
                var image = File.ReadAllBytes("state/zenvibex/Vendor.png");
                string logo = "data://" + Convert.ToBase64String(image);
                Screen.Images.Add(logo);
                // A single vendor frame gets 16 times the delay, 1600 ms instead of 100 ms.
                Screen.AnimationDelay *= 16;
            }
            else
            {
                for (int i = 0; i < 8; i++)
                {
                    Screen.Images.Add($"g7/logo{i}");
                }

                // Fallback has 24 frames, logo0 to logo7 and then logo7 sixteen more times, so the
                // last logo holds for 17 frames, about 1.7 s.
                for (int i = 0; i < 16; i++)
                {
                    Screen.Images.Add($"g7/logo7");
                }
            }

            // The same _timer Activate used for polling now gets CloseScreenSaver with the 2000 ms
            // ScreenTimeout.
            _timer.Set(ScreenTimeout, CloseScreenSaver, false, true);
            // A further blank action now closes the screen saver instead of reopening the logo.
            MapBlank(CloseScreenSaver);
            Render();
            Backlight.SetOn();
        }

        /// <summary>
        /// Result of GetScreenData: background image, icon and a culture-dependent title function
        /// that becomes the title label's GetText.
        /// </summary>
        private readonly struct ScreenData
        {
            public readonly string Image;
            public readonly string Icon;
            public readonly Func<Culture, string> Text;

            public ScreenData(string image, string icon, Func<Culture, string> text)
            {
                Image = image;
                Icon = icon;
                Text = text;
            }
        }
    }
}
