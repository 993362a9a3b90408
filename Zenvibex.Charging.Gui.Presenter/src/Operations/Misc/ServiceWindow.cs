/*
 * Shows one page of charger system information, chosen by the Page number in the trigger payload.
 * The constructor stores the page and shows a looping "LOADING …" animation. Activate then starts
 * a background call that asks for that page, and DisplayData replaces Screen with labels built
 * from the reply before Render redraws it. Pages 1 to 3 list communication, power or about data,
 * pages 4 and 5 ask to confirm a reset or factory reset, and any other page, or a missing data
 * section, shows a red notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Misc
{
    class ServiceWindow : MinimalScreenController, ICanGoBack
    {
        /// <summary>
        /// Set once from the trigger payload; used both in the request and to choose the layout.
        /// </summary>
        private readonly int _page;

        public ServiceWindow(ScreenControllerParams args) : base(args)
        {
            // The payload must be a ServiceWindowGuiTriggerData, or this cast throws while the
            // controller is being constructed.
            var trigger = (ServiceWindowGuiTriggerData)args.Payload;
            _page = trigger.Page;

            // Frames g7/wait0 to g7/wait31 at 30 ms each give one loop of about 960 ms, shown
            // until DisplayData swaps the screen.
            Screen = new ScreenDefinition(
                // Render wait0-31, while loading, and display that text
                Enumerable.Range(0, 32).Select(i => "g7/wait" + i).ToList(), TimeSpan.FromMilliseconds(30.0), null,
                new[]
                {
                    new Label()
                    {
                        Rect = new Rect(10, 110, 300, 100), Style = FontStyle.Title,
                        GetText = _ => "LOADING …",
                    },
                }, ButtonFlags.Back);

            TimeoutAction = Back;
            // A one-minute timeout whose action is Back, so the window leaves by itself whether or
            // not data arrived.
            Timeout = TimeSpan.FromMinutes(1);
        }

        public override void Activate()
        {
            base.Activate();

            // Runs on a pool thread, so Activate returns while the animation plays. DisplayData
            // and Render run on that same thread once the reply comes back.
            Task.Run(async () =>
            {
                // The request carries only the page number, and the reply may fill only the
                // section for that page.
                var data = await CommHandler.CallAsync<SystemInformationScreenResponse>(AppId, new SystemInformationScreenRequest() {Page = _page});
                DisplayData(_page, data);
                Render();
            });
        }

        private void DisplayData(int page, SystemInformationScreenResponse data)
        {
            // Each branch starts from a fresh plain screen with an empty label list and only Back.
            // This replaces the loading animation and drops the labels of any earlier layout.
            Screen = new ScreenDefinition("g7/plain", null, new List<Label>(), ButtonFlags.Back);
            // Page 1 needs Communication. If it is null, control falls through to the final else
            // and shows the red "no data" text.
            if (page == 1 && data.Communication != null)
            {
                // Three columns: right-aligned names end near ipOff + 200, values start at
                // statusOff = 135, and icons sit at checkOff = 255.
                const int ipOff = -90;
                const int statusOff = ipOff + 225;
                const int checkOff = statusOff + 120;
                const int lineHeight = 21;
                // Row trace: title at 40, Ethernet at 75, MAC at 96, Wi-Fi at 117.
                int row = 40;
                
                Screen.Labels.Add(new Label {Rect = new Rect(0, row, 300), Style = FontStyle.Title, GetText = c => "Communication"});
                row += 35;
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), Alignment = Alignment.Right, GetText = c => "Ethernet"});
                // The GetText lambdas capture data, so values are read from this reply each time
                // the label is drawn.
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row), Alignment = Alignment.Left, GetText = c => data.Communication.EthernetIp});
                Screen.Labels.Add(new Label { Rect = new Rect(checkOff, row, 16, 16), GetText = c => GetOnOffIcon(data.Communication.EthernetConnected), Kind = LabelKind.Icon});
                row += lineHeight;
                Screen.Labels.Add(new Label { Rect = new Rect(statusOff, row), Alignment = Alignment.Left, GetText = c => data.Communication.EthernetMac});
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), Alignment = Alignment.Right, GetText = c => "Wi-Fi"});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row), Alignment = Alignment.Left, GetText = c => data.Communication.WifiIp});
                Screen.Labels.Add(new Label { Rect = new Rect(checkOff, row, 16, 16), GetText = c => GetOnOffIcon(data.Communication.WifiConnected), Kind = LabelKind.Icon});
                // The Wi-Fi name and strength take an extra row only when connected. Mobile then
                // lands at 159 instead of 138.
                if (data.Communication.WifiConnected)
                {
                    row += lineHeight;
                    Screen.Labels.Add(new Label { Rect = new Rect(statusOff, row), Alignment = Alignment.Left, GetText = c => data.Communication.WifiName});
                    // The strength text shares the icon column but gets a wide rect so the
                    // percentage fits.
                    Screen.Labels.Add(new Label { Rect = new Rect(checkOff, row, 300, 160), Alignment = Alignment.Left, GetText = c => "(" + data.Communication.WifiStrength + "%)"});
                }
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), Alignment = Alignment.Right, GetText = c => "Mobile"});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row), Alignment = Alignment.Left, GetText = c => data.Communication.GsmIp});
                Screen.Labels.Add(new Label { Rect = new Rect(checkOff, row, 16, 16), GetText = c => GetOnOffIcon(data.Communication.GsmConnected), Kind = LabelKind.Icon});
                // Same rule for mobile: operator and signal in dB only when connected, which
                // shifts the OCPP row down by 21.
                if (data.Communication.GsmConnected)
                {
                    row += lineHeight;
                    Screen.Labels.Add(new Label { Rect = new Rect(statusOff, row), Alignment = Alignment.Left, GetText = c => data.Communication.GsmOperator});
                    Screen.Labels.Add(new Label { Rect = new Rect(checkOff, row, 300, 160), Alignment = Alignment.Left, GetText = c => "(" + data.Communication.GsmStrength + "dB)"});
                }
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), Alignment = Alignment.Right, GetText = c => "OCPP"});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row), Alignment = Alignment.Left, GetText = c => data.Communication.CentralSystemCommunicationType});
                Screen.Labels.Add(new Label { Rect = new Rect(checkOff, row, 16, 16), GetText = c => GetOnOffIcon(data.Communication.CentralSystemConnected), Kind = LabelKind.Icon});
            }
            else if (page == 2 && data.Power != null)
            {
                // Page 2 uses columns -30 and 195 with 20-pixel rows: title at 40, then Power
                // cluster at 80, currents at 100 and 120, and L1 to L3 at 140 to 180.
                const int ipOff = -30;
                const int statusOff = ipOff + 225;
                const int lineHeight = 20;
                int row = 40;
                
                Screen.Labels.Add(new Label {Rect = new Rect(0, row, 300), Style = FontStyle.Title, GetText = c => "Power"});
                row += 40;

                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "Power cluster", Alignment = Alignment.Right}); 
                Screen.Labels.Add(new Label { Rect = new Rect(statusOff, row, 16, 16), GetText = c => GetOnOffIcon(data.Power.ClusterConnected), Kind = LabelKind.Icon});
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "Max current", Alignment = Alignment.Right});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => data.Power.MaxCurrentConn1 + "A", Alignment = Alignment.Left});
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "Max charging current", Alignment = Alignment.Right});
                // The charging current is formatted with one decimal, for example 15.96 shows as
                // "16.0A". Max current uses the default ToString.
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => data.Power.MaxChargingCurrentConn1.ToString("0.0") + "A", Alignment = Alignment.Left});
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "Input voltage", Alignment = Alignment.Right});
                // Colour is chosen once, while the label is built. A phase voltage under 100 V,
                // such as 0 on a missing phase, is red and anything else is white.
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => "L1: " + data.Power.L1U + "V", Colour = data.Power.L1U < 100 ? Colour.Red : Colour.White, Alignment = Alignment.Left});
                row += lineHeight;
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => "L2: " + data.Power.L2U + "V", Colour = data.Power.L2U < 100 ? Colour.Red : Colour.White, Alignment = Alignment.Left});
                row += lineHeight;
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => "L3: " + data.Power.L3U + "V", Colour = data.Power.L3U < 100 ? Colour.Red : Colour.White, Alignment = Alignment.Left});
            }
            else if (page == 3 && data.About != null)
            {
                // Page 3 starts lower, with the title at 55 and the first row at 105, and its
                // value column sits at 160.
                const int ipOff = -65;
                const int statusOff = ipOff + 225;
                const int lineHeight = 20;
                int row = 55;
                
                Screen.Labels.Add(new Label {Rect = new Rect(0, row, 300), Style = FontStyle.Title, GetText = c => "About"});
                row += 50;

                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "Model", Alignment = Alignment.Right});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => data.About.Model, Alignment = Alignment.Left});
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "Serial", Alignment = Alignment.Right});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => data.About.Serial, Alignment = Alignment.Left});
                row += lineHeight;
                
                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "SW", Alignment = Alignment.Right});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => data.About.SWVersion, Alignment = Alignment.Left});
                row += lineHeight;

                Screen.Labels.Add(new Label {Rect = new Rect(ipOff, row, 200), GetText = c => "HW", Alignment = Alignment.Right});
                Screen.Labels.Add(new Label {Rect = new Rect(statusOff, row, 200), GetText = c => data.About.HWVersion, Alignment = Alignment.Left});
            }
            else if (page == 4)
            {
                // Pages 4 and 5 need no reply data. They add Ok to Back and map it to a reset
                // notification.
                Screen.Labels.Add(new Label {Rect = new Rect(10, 110, 300, 100), Style = FontStyle.Title, GetText = c => "Confirm reset" });
                Screen.Buttons |= ButtonFlags.Ok;
                // The Ok handler sends ResetUiEvent(false), and page 5 sends it with true for a
                // factory reset. The notification goes out only when Ok is pressed.
                Map(ButtonFlags.Ok, () => CommHandler.Notify(AppId, new ResetUiEvent(false)));
            }
            else if (page == 5)
            {
                Screen.Labels.Add(new Label {Rect = new Rect(10, 110, 300, 100), Style = FontStyle.Title, GetText = c => "Confirm factory reset" });
                Screen.Buttons |= ButtonFlags.Ok;
                Map(ButtonFlags.Ok, () => CommHandler.Notify(AppId, new ResetUiEvent(true)));
            }
            else
                Screen.Labels.Add(new Label { Rect = new Rect(0, 120, 300, 100), Colour = Colour.Red, GetText = _ => "Not implemented or no data"});
        }

        /// <summary>
        /// Returns the icon resource name that labels of kind LabelKind.Icon draw for a connection
        /// state.
        /// </summary>
        private static string GetOnOffIcon(bool on)
        {
            return on ? "g7/on" : "g7/off";
        }

        #region ICanGoBack

        /// <summary>
        /// Plain property with no logic here; it holds the controller that going back returns to.
        /// </summary>
        public ScreenController PreviousController { get; set; }

        #endregion
    }
}
