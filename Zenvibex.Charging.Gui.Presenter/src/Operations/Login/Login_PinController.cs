/*
 * Collects a PIN of up to six digits from an on-screen keypad and masks it in the last label. Ok
 * is enabled once at least four digits are entered, and pressing it sends the PIN to the
 * communications handler. Back deletes the last digit, or returns to the previous controller when
 * the PIN is empty.
 */
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    internal class Login_PinController : MinimalScreenController, ICanGoBack
    {
        public ScreenController? PreviousController { get; set; }
        /// <summary>
        /// Holds the digits typed so far; each append or delete replaces it with a new string.
        /// </summary>
        private string _pin = "";
        private const int MaxDigits = 6;
        private const char PasswordChar = '●';

        public Login_PinController(ScreenControllerParams args) : base(args)
        {
            // Labels with Id 1 to 10 are the keys, with Id 10 being zero. The unnamed final label
            // is the masked PIN box, which Append and Backspace find at index Count - 1, so it
            // must stay last.
            Screen = new ScreenDefinition("g7/plain", null, new[]
            {
                new Label { Rect = new Rect(90, 45, 45, 45), GetText = c => "1", Style = FontStyle.Title, Id = 1 },
                new Label { Rect = new Rect(135, 45, 45, 45), GetText = c => "2", Style = FontStyle.Title, Id = 2 },
                new Label { Rect = new Rect(180, 45, 45, 45), GetText = c => "3", Style = FontStyle.Title, Id = 3 },
                new Label { Rect = new Rect(90, 90, 45, 45), GetText = c => "4", Style = FontStyle.Title, Id = 4 },
                new Label { Rect = new Rect(135, 90, 45, 45), GetText = c => "5", Style = FontStyle.Title, Id = 5 },
                new Label { Rect = new Rect(180, 90, 45, 45), GetText = c => "6", Style = FontStyle.Title, Id = 6 },
                new Label { Rect = new Rect(90, 135, 45, 45), GetText = c => "7", Style = FontStyle.Title, Id = 7 },
                new Label { Rect = new Rect(135, 135, 45, 45), GetText = c => "8", Style = FontStyle.Title, Id = 8 },
                new Label { Rect = new Rect(180, 135, 45, 45), GetText = c => "9", Style = FontStyle.Title, Id = 9 },
                new Label { Rect = new Rect(90, 180, 45, 45), GetText = c => "0", Style = FontStyle.Title, Id = 10 },
                new Label { Rect = new Rect(135, 180, 90, 45), GetText = c => "", Style = FontStyle.Title },
            }, ButtonFlags.Back | ButtonFlags.Help);
            // Inactivity opens the screen saver.
            TimeoutAction = OpenScreenSaver;
            Map(1, () => { Append('1'); });
            Map(2, () => { Append('2'); });
            Map(3, () => { Append('3'); });
            Map(4, () => { Append('4'); });
            Map(5, () => { Append('5'); });
            Map(6, () => { Append('6'); });
            Map(7, () => { Append('7'); });
            Map(8, () => { Append('8'); });
            Map(9, () => { Append('9'); });
            Map(10, () => { Append('0'); });
            Map(ButtonFlags.Back, Backspace);
        }
        
        protected override HelpScreenData GetHelpScreenData()
            => new HelpScreenData
            {
                Labels = new[]
                {
                    ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_Pin1),
                    ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_Pin2)
                }
            };

        private void Append(char ch)
        {
            // Further digits are ignored once six are held, and the screen is not re-rendered.
            if (_pin.Length >= MaxDigits)
            {
                return;
            }

            _pin += ch;
            var labels = Screen.Labels;
            var pinBoxIndex = labels.Count - 1;
            // The box shows one mask character per digit; for example, three digits give three
            // mask characters.
            labels[pinBoxIndex].GetText = _ => new string(PasswordChar, _pin.Length);
            
            HandlePinLength();
            Render();
        }

        private void Backspace()
        {
            // Backspace on an empty PIN leaves the screen by asking for the previous controller
            // instead.
            if (_pin.Length == 0)
            {
                PushMessage(new LoadPreviousController {AppId = AppId, Level = Level, CurrentStateName = StateName});
                return;
            }

            _pin = _pin.Remove(_pin.Length - 1);
            var labels = Screen.Labels;
            var pinBoxIndex = labels.Count - 1;
            labels[pinBoxIndex].GetText = _ => new string(PasswordChar, _pin.Length);
            
            HandlePinLength();
            Render();
        }

        private void HandlePinLength()
        {
            // For example, after the fourth digit Ok appears and is mapped to Confirm. Deleting
            // back to three digits removes both the flag and the mapping again.
            if (_pin.Length >= 4)
            {
                Screen.Buttons |= ButtonFlags.Ok;
                Map(ButtonFlags.Ok, Confirm);
            }
            else
            {
                // Disable the Ok button
                Screen.Buttons &= ~ButtonFlags.Ok;
                Unmap(ButtonFlags.Ok);
            }
        }

        private void Confirm()
        {
            // The PIN is sent as typed; _pin is not cleared here.
            CommHandler.Notify(AppId, new PinEnteredRequest{Pin = _pin});
        }
    }
}
