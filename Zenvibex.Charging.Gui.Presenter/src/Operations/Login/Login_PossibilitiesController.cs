/*
 * Builds the login screen where the user picks how to identify. The constructor reads the
 * identification settings, keeps installed and enabled entries, and turns each known type into an
 * icon, a caption and the name of the controller to open next. AddIcon then places each option
 * using the IconPositions row that matches the option count, and maps the option's Id to a
 * transition into its controller at this controller's Level. The bank card target is fixed during
 * construction from the cable state of Evses[1]. The timeout opens the screen saver.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    internal class Login_PossibilitiesController : MinimalScreenController
    {
        /// <summary>
        /// Row n-1 holds the positions for n visible options, so at most five options can be laid
        /// out. A sixth enabled option would index past this table in AddIcon.
        /// </summary>
        private static readonly Point[][] IconPositions = new[]
        {
            new[] {new Point(130, 80)},
            new[] {new Point(80, 80), new Point(180, 80)},
            new[] {new Point(50, 80), new Point(130, 80), new Point(210, 80)},
            new[]
            {
                new Point(80, 30), new Point(180, 30),
                new Point(80, 120), new Point(180, 120)
            },
            new[]
            {
                new Point(50, 30), new Point(130, 30), new Point(210, 30),
                new Point(80, 120), new Point(180, 120)
            },
        };

        /// <summary>
        /// One selectable option: the icon image name, the caption text and the controller name
        /// that a tap on it transitions to.
        /// </summary>
        private struct IdentificationOption
        {
            public string IconName;
            public string IconText;
            public string ControllerName;
        }

        public Login_PossibilitiesController(ScreenControllerParams args) : base(args)
        {
            // Settings and culture are read once, when the controller is built, so the captions
            // and the chosen options stay as they were at construction.
            IdentificationTypeSettingsList possibilities = GuiSettingsProvider.Settings.Authorization.Identifications;
            Culture culture = CultureProvider.Current;
            var options = new List<IdentificationOption>();
            
            // Options are shown in DisplayOrder, and uninstalled or disabled ones are skipped.
            // Types without a case here get no icon.
            foreach (var poss in possibilities.OrderBy(i => i.DisplayOrder))
            {
                if (!poss.IsInstalled || !poss.IsEnabled)
                {
                    continue;
                }
                
                switch (poss.Type)
                {
                    case IdentificationType.Pin:
                        options.Add(new IdentificationOption
                        {
                            IconName = "g7/pin",
                            IconText = culture.Messages.Login_Pin,
                            ControllerName = "Login_PinController"
                        });
                        break;
                    case IdentificationType.Rfid:
                        options.Add(new IdentificationOption
                        {
                            IconName = "g7/rfid",
                            IconText = culture.Messages.Login_Rfid,
                            ControllerName = "Login_RfidCardController"
                        });
                        break;
                    case IdentificationType.CustomerPhone:
                        options.Add(new IdentificationOption
                        {
                            IconName = "g7/sms",
                            IconText = culture.Messages.Login_SMS,
                            ControllerName = "Login_SmsController"
                        });
                        break;
                    case IdentificationType.Barcode:
                        options.Add(new IdentificationOption
                        {
                            IconName = "g7/app",
                            IconText = culture.Messages.Login_App,
                            ControllerName = "Login_AppController"
                        });
                        break;
                    // The bank card target is worked out here, once, so a cable plugged in or
                    // pulled after the screen is built does not change where the icon leads.
                    case IdentificationType.BankCard:
                        options.Add(new IdentificationOption
                        {
                            IconName = "g7/bankCard",
                            IconText = culture.Messages.Login_BankCard,
                            ControllerName = SelectPaymentController()
                        });
                        break;
                }
            }

            // Each option uses two label slots, the icon at 2i and its caption at 2i+1. With no
            // enabled options the screen has no labels.
            Screen = new ScreenDefinition("g7/plain", null) { Labels = new Label[options.Count * 2], Buttons = ButtonFlags.ChangeLanguage };
            // This runs after Screen is assigned because AddIcon writes into Screen.Labels, which
            // already has 2 × options.Count slots. The count passed in selects the layout row.
            for (int i = 0; i < options.Count; i++)
            {
                AddIcon(options[i], i, options.Count);
            }

            // Unlike Payment_ConnectVehicle, which has no timeout set in its constructor, an idle
            // choice screen returns to the screen saver.
            TimeoutAction = OpenScreenSaver;
            // Ok always leads to the RFID screen, whichever options are enabled.
            MapToTransition(ButtonFlags.Ok, "Login_RfidCardController", Level);
            
            Console.WriteLine($"LPC level:{Level}");
        }

        /// <summary>
        /// Reads only Evses[1]. A cable there sends the bank card option to
        /// Payment_SatelliteInstructions; otherwise it goes to Payment_ConnectVehicle, which polls
        /// until a cable is found.
        /// </summary>
        private string SelectPaymentController()
        {
            // If the cable is connected, go to the SatelliteInstructions screen. Otherwise, go to ConnectVehicle.
            var cableInCharger = CommHandler.GetChargerData().Evses[1].IsCableInCharger;
            return cableInCharger ? "Payment_SatelliteInstructions" : "Payment_ConnectVehicle";
        }

        private void AddIcon(IdentificationOption identOption, int optionIndex, int nOptions)
        {
            // With three options the second sits at (130, 80) and its caption at (130, 140).
            var point = IconPositions[nOptions - 1][optionIndex];
            // The icon and its caption share the Id 1 + optionIndex, so tapping either one should
            // trigger the same mapped transition. For example, the first option uses Id 1 and the
            // third uses Id 3.
            Screen.Labels[optionIndex * 2] = new Label
            {
                Rect = new Rect(point.X, point.Y, 60, 60),
                Kind = LabelKind.Icon,
                GetText = _ => identOption.IconName, 
                Id = 1 + optionIndex
            };
            // The caption is a 60×40 box placed directly below the 60×60 icon, starting at the
            // icon's X.
            Screen.Labels[optionIndex * 2 + 1] = new Label
            {
                Rect = new Rect(point.X, point.Y + 60, 60, 40),
                GetText = _ => identOption.IconText,
                Style = FontStyle.Title, 
                Id = 1 + optionIndex
            };
            // Each Id is mapped to its controller at the current Level. Ids start at 1, so they
            // run from 1 to options.Count.
            MapToTransition(1 + optionIndex, identOption.ControllerName, Level);
        }
    }
}
