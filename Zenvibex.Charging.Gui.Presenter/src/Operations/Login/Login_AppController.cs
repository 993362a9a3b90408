/*
 * Builds the app-login screen set: one screen shows the first EVSE's code as text, three
 * label-free transition frames follow, and a last screen shows the same code as a QR image. The
 * five definitions go to the base toggle controller through Initialise in array order. The help
 * screen holds two message labels, and the timeout opens the screen saver.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    class Login_AppController : ToggleScreenController, ICanGoBack
    {
        #region ICanGoBack

        /// <summary>
        /// Plain auto-property with no logic in this class; it holds the controller used when going
        /// back.
        /// </summary>
        public ScreenController PreviousController { get; set; }

        #endregion


        public Login_AppController(ScreenControllerParams args) : base(args)
        {
            // Order matters here, because Initialise receives the array as is: code screen first,
            // then the frames toggleTransition0 to toggleTransition2, then the QR screen last.
            var screens = new[]
            {
                new ScreenDefinition(
                    "g7/Login_AppTypeCode", null,
                    new Label[]
                    {
                        new Label
                        {
                            // The text is read when the label is rendered. It casts Evses to
                            // List<EvseSettings> and takes index 0, so the settings must hold such
                            // a list with at least one EVSE. Otherwise the cast or the index
                            // throws at that point.
                            Rect = GuiConst.LeftCircle, GetText = _ => ((List<EvseSettings>)GuiSettingsProvider.Settings.Evses)[0].EvseCode, Style = FontStyle.Title, Colour = Colour.Black
                        },
                        new Label
                        {
                            Rect = GuiConst.LeftCircle,  GetText = (c) => c.Messages.Login_AppCodeText, Colour = Colour.Black
                        },
                        new Label
                        {
                            Rect = GuiConst.RightCrescent, GetText = (c) => c.Messages.Login_AppQRTitle
                        },
                    },
                    ButtonFlags.Back | ButtonFlags.Help
                ),
                new ScreenDefinition(
                    "g7/toggleTransition0", null, null,
                    ButtonFlags.Back | ButtonFlags.Help
                ),
                new ScreenDefinition(
                    "g7/toggleTransition1", null, null,
                    ButtonFlags.Back | ButtonFlags.Help
                ),
                new ScreenDefinition(
                    "g7/toggleTransition2", null, null,
                    ButtonFlags.Back | ButtonFlags.Help
                ),
                new ScreenDefinition(
                    "g7/Login_AppQRCode", null,
                    new Label[]
                    {
                        new Label
                        {
                            // Same first-EVSE code as the text screen, drawn as a QR image through
                            // LabelKind.QR, so both screens carry one value.
                            Rect = GuiConst.RightCircleQrIcon, GetText = _ => ((List<EvseSettings>)GuiSettingsProvider.Settings.Evses)[0].EvseCode, Kind = LabelKind.QR
                        },
                        new Label
                        {
                            Rect = GuiConst.RightCircleQrText,  GetText = (c) => c.Messages.Login_AppQRText, Colour = Colour.Black
                        },
                        new Label
                        {
                            Rect = GuiConst.LeftCrescent, GetText = (c) => c.Messages.Login_AppCodeTitle, Style = FontStyle.Toggle
                        },
                        
                    },
                    ButtonFlags.Back | ButtonFlags.Help
                ),

            };

            Initialise(screens);

            // Set after Initialise so the timeout action is in place for every screen in the set.
            TimeoutAction = OpenScreenSaver;
        }

        protected override HelpScreenData GetHelpScreenData()
        {
            var help = new HelpScreenData();
            // Each help label resolves its message from the context passed to the lambda.
            help.Labels = new[]
            {
                ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_App1),
                ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_App2),
            };

            return help;
        }
    }
}
