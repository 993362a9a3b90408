/*
 * Shows an animated prompt to hold an RFID card, cycling six image frames with a 300 ms delay
 * under a title and instruction text, with Back and Help buttons. The constructor maps no buttons
 * itself. Inactivity opens the screen saver, and the help screen shows two RFID help texts.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    internal class Login_RfidCardController : MinimalScreenController, ICanGoBack
    {
        /// <summary>
        /// Set from outside; the constructor never assigns it.
        /// </summary>
        public ScreenController? PreviousController { get; set; }

        public Login_RfidCardController(ScreenControllerParams args) : base(args)
        {
            // The frames are listed in sequence from 0 to 5, which is the order used for the
            // animation.
            Screen = new ScreenDefinition
            {
                Images = new List<string>
                {
                    "g7/Login_RfidCard0",
                    "g7/Login_RfidCard1",
                    "g7/Login_RfidCard2",
                    "g7/Login_RfidCard3",
                    "g7/Login_RfidCard4",
                    "g7/Login_RfidCard5",
                },
                AnimationDelay = TimeSpan.FromMilliseconds(300),
                Buttons = ButtonFlags.Back | ButtonFlags.Help,
                
                // Authentication
                Labels = new[]
                {
                    new Label
                    {
                        GetText = c => c.Messages.Login_HoldRfidTitle,
                        Style = FontStyle.Title,
                    },
                    new Label
                    {
                        GetText = c => c.Messages.Login_HoldRfidText,
                    }
                }
            };
            TimeoutAction = OpenScreenSaver;
        }

        protected override HelpScreenData GetHelpScreenData()
        => new HelpScreenData
        {
            Labels = new[]
            {
                ScreenMessagesHelper.CreateHelpLabel(c =>c.Messages.Help_Rfid1),
                ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_Rfid2)
            }
        };
    }
}
