/*
 * Offers two ways to log in by SMS on one toggling screen. The user can either type a START
 * message with the first EVSE's code to the configured number, or scan a QR code that opens a
 * prefilled SMS. The five screen definitions are handed to ToggleScreenController in order, with
 * three transition frames between the typed-SMS and QR screens.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    internal class Login_SmsController : ToggleScreenController, ICanGoBack
    {
        public ScreenController? PreviousController { get; set; }

        public Login_SmsController(ScreenControllerParams args) : base(args)
        {
            // The label lambdas capture this settings object and read it whenever their text is
            // produced.
            ChargePointSettings settings = GuiSettingsProvider.Settings;
            var screens = new[]
            {
                new ScreenDefinition("g7/Login_SendSMS", null, new[]
                {
                    new Label
                    {
                        Rect = GuiConst.LeftCircle,
                        GetText = c => c.Messages.Login_TypeSMSTitle,
                        Style = FontStyle.Title,
                        Colour = Colour.Black
                    },
                    new Label
                    {
                        Rect = GuiConst.LeftCircle,
                        GetText = c => string.Format(c.Messages.Login_TypeSMSText, settings.Evses[0].EvseCode, settings.Authorization.Login.SmsNumber),
                        Colour = Colour.Black
                    },
                    new Label
                    {
                        Rect = GuiConst.RightCrescent,
                        GetText = c => c.Messages.Login_GenerateSMSTitle,
                        Style = FontStyle.Toggle,
                    }
                }, buttons: ButtonFlags.Back | ButtonFlags.Help),

                // Transition towards QR code
                new ScreenDefinition("g7/toggleTransition0", null, buttons: ButtonFlags.Back | ButtonFlags.Help),
                new ScreenDefinition("g7/toggleTransition1", null, buttons: ButtonFlags.Back | ButtonFlags.Help),
                new ScreenDefinition("g7/toggleTransition2", null, buttons: ButtonFlags.Back | ButtonFlags.Help),

                new ScreenDefinition("g7/Login_GenerateSMS", null, new[]
                {
                    new Label
                    {
                        Rect = GuiConst.RightCircleQrIcon,
                        Kind = LabelKind.QR,
                        GetText = _ => $"sms:{settings.Authorization.Login.SmsNumber}?body=START%20{settings.Evses[0].EvseCode}"
                    },
                    new Label
                    {
                        Rect = GuiConst.RightCircleQrText,
                        GetText = c => c.Messages.Login_GenerateSMSText,
                        Colour = Colour.Black
                    },
                    new Label
                    {
                        Rect = GuiConst.LeftCrescent,
                        GetText = c => c.Messages.Login_TypeSMSTitle,
                        Style = FontStyle.Toggle,
                        Colour = Colour.Black
                    }
                }, buttons: ButtonFlags.Back | ButtonFlags.Help),
            };
            Initialise(screens);
            // Inactivity on any of the screens opens the screen saver.
            TimeoutAction = OpenScreenSaver;
        }

        protected override HelpScreenData GetHelpScreenData()
            => new HelpScreenData
            {
                Labels = new[]
                {
                    ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_SMS1),
                    ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_SMS2)
                }
            };
    }
}
