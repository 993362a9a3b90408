/*
 * Runs a PIN keypad. Ids 1–9 enter their own digit, id 10 enters '0', id 11 clears and id 12
 * confirms. Each change rebuilds the masked display label and re-renders. The OK button is added
 * as a fourteenth label once four digits are typed and is removed when the PIN falls below four.
 * Confirm sends the typed PIN to the app, and a timeout opens the screen saver.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_LoginPin : MinimalScreenController, ICanGoBack
	{
		/// <summary>
		/// Key presses after the sixth digit are ignored.
		/// </summary>
		private const int MaxDigits = 6;
		private const char PasswordChar = '●';

		/// <summary>
		/// Id 12 matches the Map(12, Confirm) entry; the label is only in the list while the PIN
		/// has at least four digits.
		/// </summary>
		private readonly Label _okButton = new Label
		{
			Rect = new Rect(220, 400, 360, 66),
			GetText = c => c.Messages.Duo_LoginPinConfirm,
			Style = FontStyle.Title,
			Flags = LabelFlags.WhiteButton,
			Colour = Colour.Black,
			Id = 12,
		};

		private string _pin = "";

		public Duo_LoginPin(ScreenControllerParams args) : base(args)
		{
			Screen = new ScreenDefinition(
				"g6p/pin",
				null,
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(400, 60, 120, 80),
						GetText = c => "1",
						Style = FontStyle.Title,
						Id = 1,
					},
					new Label
					{
						Rect = new Rect(530, 60, 120, 80),
						GetText = c => "2",
						Style = FontStyle.Title,
						Id = 2,
					},
					new Label
					{
						Rect = new Rect(660, 60, 120, 80),
						GetText = c => "3",
						Style = FontStyle.Title,
						Id = 3,
					},
					new Label
					{
						Rect = new Rect(400, 140, 120, 80),
						GetText = c => "4",
						Style = FontStyle.Title,
						Id = 4,
					},
					new Label
					{
						Rect = new Rect(530, 140, 120, 80),
						GetText = c => "5",
						Style = FontStyle.Title,
						Id = 5,
					},
					new Label
					{
						Rect = new Rect(660, 140, 120, 80),
						GetText = c => "6",
						Style = FontStyle.Title,
						Id = 6,
					},
					new Label
					{
						Rect = new Rect(400, 220, 120, 80),
						GetText = c => "7",
						Style = FontStyle.Title,
						Id = 7,
					},
					new Label
					{
						Rect = new Rect(530, 220, 120, 80),
						GetText = c => "8",
						Style = FontStyle.Title,
						Id = 8,
					},
					new Label
					{
						Rect = new Rect(660, 220, 120, 80),
						GetText = c => "9",
						Style = FontStyle.Title,
						Id = 9,
					},
					new Label
					{
						Rect = new Rect(530, 300, 120, 80),
						GetText = c => "0",
						Style = FontStyle.Title,
						Id = 10,
					},
					new Label
					{
						Rect = new Rect(660, 300, 120, 80),
						GetText = c => "⌧",
						Style = FontStyle.Title,
						Id = 11,
					},
					new Label
					{
						Rect = new Rect(20, 300, 360, 80),
						GetText = c => "",
						Style = FontStyle.Title,
					},
					new Label
					{
						Rect = new Rect(20, 20, 360, 80),
						GetText = c => c.Messages.Duo_LoginPinTitle,
						Style = FontStyle.Title,
					},
				},
				ButtonFlags.Back);

			TimeoutAction = OpenScreenSaver;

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
			Map(12, Confirm);
		}

		public ScreenController PreviousController { get; set; }

		private void Append(char ch)
		{
			if (_pin.Length >= MaxDigits)
				return;

			_pin += ch;
			// Index 11 is the empty display label: nine digits at 0–8, '0' at 9, clear at 10. For
			// "12345" it shows five ● characters.
			Screen.Labels[11].GetText = _ => new string(PasswordChar, _pin.Length);
			HandlePinLength();
			Render();
		}

		private void Clear()
		{
			if (_pin.Length == 0)
				return;

			_pin = "";
			Screen.Labels[11].GetText = _ => "";
			HandlePinLength();
			Render();
		}

		private void HandlePinLength()
		{
			// Relies on the fixed count: 13 labels means the OK button is absent, 14 means it was
			// appended at index 13. For example, the fourth digit changes the count from 13 to 14.
			if (_pin.Length >= 4 && Screen.Labels.Count == 13)
			{
				Screen.Labels.Add(_okButton);
			}
			else if (_pin.Length < 4 && Screen.Labels.Count == 14)
			{
				Screen.Labels.RemoveAt(13);
			}
		}

		private void Confirm()
		{
			// The PIN is sent as typed, and may be from four to six digits long.
			CommHandler.Notify(AppId, new PinEnteredRequest { Pin = _pin });
		}
	}
}
