/*
 * Lets the user type a three-digit payment code on an on-screen keypad: two charger-code digits,
 * then one connector-code digit. Each keypad label Id is mapped to Append, Clear or Backspace.
 * These update the nested PaymentCode, show or hide the OK button, and re-render; the two data
 * labels read the code parts live through their lambdas. The OK label is added to the list only
 * while the code is complete, and tapping it transitions to Payment_CheckingConnector with both
 * parts. Back reports a closed payment UI; timeout opens the screen saver.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Payment_SelectConnector : MinimalScreenController
    {
        /// <summary>
        /// Kept as a field so HideShowOkButton can find, add and remove this exact instance by
        /// reference. It is not in the initial label list, and Id 13 matches the confirm mapping in
        /// the constructor.
        /// </summary>
        readonly Label _okButton = new Label
        {
            Rect = new Rect(220, 400, 360, 66),
            GetText = c => c.Messages.Duo_PaymentCodeConfirm,
            Style = FontStyle.Title,
            Flags = LabelFlags.WhiteButton,
            Colour = Colour.Black,
            Id = 13,
        };

        /// <summary>
        /// Holds the typed code for the lifetime of this controller; nothing in this class resets
        /// it apart from Clear and Backspace.
        /// </summary>
        readonly PaymentCode _paymentCode = new PaymentCode();

        public Payment_SelectConnector(ScreenControllerParams args) : base(args)
        {
            // The labels go in a List rather than an array because HideShowOkButton adds and
            // removes the OK label at the end at run time.
            Screen = new ScreenDefinition(
                "g6p/plain",
                null,
                new List<Label>
                {
                    new Label()
                    {
                        // Ids 1 to 9 are digits 1 to 9 in a three-column grid. Id 10 is digit 0,
                        // Id 11 clears everything and Id 12 steps back once, matching the Map
                        // calls below.
                        Rect = new Rect(400, 60, 120, 80),
                        GetText = c => "1",
                        Style = FontStyle.Title,
                        Id = 1,
                    },
                    new Label()
                    {
                        Rect = new Rect(530, 60, 120, 80),
                        GetText = c => "2",
                        Style = FontStyle.Title,
                        Id = 2,
                    },
                    new Label()
                    {
                        Rect = new Rect(660, 60, 120, 80),
                        GetText = c => "3",
                        Style = FontStyle.Title,
                        Id = 3,
                    },
                    new Label()
                    {
                        Rect = new Rect(400, 140, 120, 80),
                        GetText = c => "4",
                        Style = FontStyle.Title,
                        Id = 4,
                    },
                    new Label()
                    {
                        Rect = new Rect(530, 140, 120, 80),
                        GetText = c => "5",
                        Style = FontStyle.Title,
                        Id = 5,
                    },
                    new Label()
                    {
                        Rect = new Rect(660, 140, 120, 80),
                        GetText = c => "6",
                        Style = FontStyle.Title,
                        Id = 6,
                    },
                    new Label()
                    {
                        Rect = new Rect(400, 220, 120, 80),
                        GetText = c => "7",
                        Style = FontStyle.Title,
                        Id = 7,
                    },
                    new Label()
                    {
                        Rect = new Rect(530, 220, 120, 80),
                        GetText = c => "8",
                        Style = FontStyle.Title,
                        Id = 8,
                    },
                    new Label()
                    {
                        Rect = new Rect(660, 220, 120, 80),
                        GetText = c => "9",
                        Style = FontStyle.Title,
                        Id = 9,
                    },
                    new Label()
                    {
                        Rect = new Rect(530, 300, 120, 80),
                        GetText = c => "0",
                        Style = FontStyle.Title,
                        Id = 10,
                    },
                    new Label()
                    {
                        Rect = new Rect(660, 300, 120, 80),
                        GetText = c => "⌧",
                        Style = FontStyle.Title,
                        Id = 11,
                    },
                    new Label()
                    {
                        Rect = new Rect(400, 300, 120, 80),
                        GetText = c => "⌫",
                        Style = FontStyle.Title,
                        Id = 12,
                    },
                    new Label()
                    {
                        Rect = new Rect(20, 20, 360, 80),
                        GetText = c => c.Messages.Duo_PaymentTypeInPaymentCode,
                        Style = FontStyle.Title,
                    },
                    new Label()
                    {
                        Rect = new Rect(60, 250, 295, 107),
                        GetText = _ => "g6p/inputBoxesPaymentCode",
                        Kind = LabelKind.Icon,
                    },
                    new Label()
                    {
                        Rect = new Rect(70, 245, 100, 95),
                        GetText = _ => _paymentCode.ChargerCode,
                        Style = FontStyle.Data,
                    },
                    new Label()
                    {
                        Rect = new Rect(265, 245, 55, 95),
                        GetText = _ => _paymentCode.ConnectorCode,
                        Style = FontStyle.Data,
                    },
                }, ButtonFlags.BackFromPopup);
            // Unlike the back button, timeout goes to OpenScreenSaver and does not pass through
            // the BackFromPopup override in this class.
            TimeoutAction = OpenScreenSaver;

            // Label Ids are button numbers, not digit values, so Id 10 appends '0'.
            Map(1, () => Append('1'));
            Map(2, () => Append('2'));
            Map(3, () => Append('3'));
            Map(4, () => Append('4'));
            Map(5, () => Append('5'));
            Map(6, () => Append('6'));
            Map(7, () => Append('7'));
            Map(8, () => Append('8'));
            Map(9, () => Append('9'));
            Map(10, () => Append('0'));
            Map(11, Clear);
            Map(12, Backspace);
            // The confirm transition passes the code as typed. It is reachable only while the OK
            // button is shown, that is while the code is complete.
            // Navigational lies above the Payment level, and Operations' next payment state closes it.
            Map(13, () => TransitionTo("Payment_CheckingConnector", UiLevel.Navigational, new PaymentConnectorData(_paymentCode.ChargerCode, _paymentCode.ConnectorCode)));
        }

        protected override void BackFromPopup()
        {
            CommHandler.Notify<UserClosedPaymentUiEvent>(AppId, new UserClosedPaymentUiEvent());
            base.BackFromPopup();
        }

        /// <summary>
        /// Example: starting empty, '4' and '7' fill the charger code "47", and '2' fills the
        /// connector code so IsComplete becomes true and OK appears. A fourth digit returns false,
        /// so the button check is skipped, but Render still runs.
        /// </summary>
        private void Append(char ch)
        {
            if (_paymentCode.Append(ch))
            {
                HideShowOkButton();
            }
            Render();
        }

        /// <summary>
        /// Checks only Labels.Last(), so it relies on the OK label being the last entry whenever it
        /// is present. Repeated calls are stable: a complete code adds the button once, and an
        /// incomplete one removes it once.
        /// </summary>
        void HideShowOkButton()
        {
            if (_paymentCode.IsComplete)
            {
                if (Screen.Labels.Last() != _okButton)
                {
                    Screen.Labels.Add(_okButton);
                }
            }
            else
            {
                if (Screen.Labels.Last() == _okButton)
                {
                    Screen.Labels.RemoveAt(Screen.Labels.Count - 1);
                }
            }
        }

        /// <summary>
        /// An empty code is never complete, so this always leaves the OK button hidden.
        /// </summary>
        void Clear()
        {
            _paymentCode.Clear();
            HideShowOkButton();
            Render();
        }

        /// <summary>
        /// One Backspace from a complete code makes it incomplete, so the OK button is removed.
        /// </summary>
        void Backspace()
        {
            _paymentCode.Backspace();
            HideShowOkButton();
            Render();
        }

        /// <summary>
        /// Fills two strings strictly in order: the first two characters go to ChargerCode and the
        /// third goes to ConnectorCode.
        /// </summary>
        class PaymentCode
        {
            /// <summary>
            /// The non-short-circuit &amp; always evaluates both lengths; the result is the same as
            /// with &amp;&amp;.
            /// </summary>
            public bool IsComplete => ChargerCode.Length == 2 & ConnectorCode.Length == 1;

            /// <summary>
            /// Returns true when the character was stored and false when both parts are full. The
            /// caller uses false to skip the OK-button update.
            /// </summary>
            public bool Append(char ch)
            {
                if (ChargerCode.Length < 2)
                {
                    ChargerCode += ch;
                    return true;
                }

                if (ConnectorCode.Length < 1)
                {
                    ConnectorCode += ch;
                    return true;
                }

                return false;
            }

            public void Clear()
            {
                ChargerCode = "";
                ConnectorCode = "";
            }

            /// <summary>
            /// Undoes input from the end: the connector digit first, then charger digits one at a
            /// time. Example: "47"+"2" becomes "47"+"", then "4", then "", and after that further
            /// presses change nothing.
            /// </summary>
            public void Backspace()
            {
                if (ConnectorCode.Length > 0)
                {
                    ConnectorCode = "";
                    return;
                }

                if (ChargerCode.Length > 0)
                {
                    // The range keeps everything but the last character. The Length > 0 guard
                    // keeps the end index from going negative.
                    ChargerCode = ChargerCode[0..(ChargerCode.Length - 1)];
                }
            }

            public string ChargerCode { get; private set; } = "";
            public string ConnectorCode { get; private set; } = "";
        }
    }
}
