/*
 * Builds the login screen for one EVSE and lets the user pick how to identify. The screen shows a
 * title with the EVSE id and maximum power, an optional pricing button, and up to four
 * identification tiles taken from the enabled and installed identifications in display order.
 * Tiles three and four are placed 800 pixels to the right; the Right and Left buttons start a
 * timer whose OnSlide ticks shift every tile label until one page has scrolled. Each tile id leads
 * to its own sub-screen, and the card tile first checks the cable before starting payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	internal class Duo_Login : MinimalScreenController, ICanGoBack
	{
		/// <summary>
		/// Each Append helper gives all labels of one tile the same id, so the icon, the QR and the
		/// caption all trigger the same mapped action.
		/// </summary>
		private const int PricingButtonId = 1;
		private const int RfidButtonId = 2;
		private const int AppButtonId = 3;
		private const int PinButtonId = 4;
		private const int CardButtonId = 5;
		private const int ChangeLanguageId = 6;
		private static readonly TimeSpan SlideDelay = TimeSpan.FromMilliseconds(50);
		/// <summary>
		/// X positions of the four tile slots: 140 and 460 fit on the first page, and 940 and 1260
		/// are those same positions plus 800 on the second page.
		/// </summary>
		private static readonly int[] IdentificationOffsets = { 140, 460, 940, 1260 };
		private readonly ScreenControllerTimer _timer;
		/// <summary>
		/// 1 while sliding towards the second page, -1 while sliding back, 0 when idle.
		/// </summary>
		private int _slideDirection;
		/// <summary>
		/// How far the tiles have been shifted left; it is 0 or 800 whenever no slide is running.
		/// </summary>
		private int _slideOffset;

		public Duo_Login(ScreenControllerParams args) : base(args)
		{
			var payload = (EvseGuiTriggerData) args.Payload;
			var settings = GuiSettingsProvider.Settings;
			var identifications = settings.Authorization.Identifications;
			var evseSettings = settings.Evses.GetEvseById(payload.EvseId);
			var evseCode = evseSettings.EvseCode;
			// First() throws if the EVSE has no connectors; the second argument is true unless the
			// grid connection is single-phase.
			var maxPower = Utils.ToKw(evseSettings.Connectors.First().CustomMaxCurrent, !evseSettings.GridConnection.ConnectedToASinglePhase);

			_timer = CreateTimer(SlideDelay, OnSlide);

			Screen = new ScreenDefinition(
				"g6p/plain",
				null,
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(20, 20, 760, 40),
						GetText = c => string.Format(c.Format, c.Messages.Duo_LoginTitle, payload.EvseId, maxPower),
						Style = FontStyle.Title,
					},
					new Label
					{
						Rect = GuiConst.ChangeLanguageLabelRect,
						GetText = c => c.Messages.LangCode.ToUpper(),
						Id = ChangeLanguageId,
					}
				},
				ButtonFlags.Back | ButtonFlags.ChangeLanguage);

			// && binds tighter than ||, so the button appears when Text and Url are both set or
			// when Items is set, which are the cases Duo_Pricing fills in.
			if (settings.Payment.Pricing.Text != null && settings.Payment.Pricing.Url != null || settings.Payment.Pricing.Items != null)
			{
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(220, 400, 360, 66),
					GetText = c => c.Messages.Duo_LoginPricingButton,
					Style = FontStyle.Title,
					Flags = LabelFlags.GreyButton,
					Id = PricingButtonId
				});
			}

			// Labels added before this point (title, language code, pricing button) are left out
			// of the slide and stay put.
			var offset = Screen.Labels.Count;
			var index = 0;
			foreach (var identification in identifications.OrderBy(x => x.DisplayOrder))
			{
				// Once four slots are filled, any further identifications are ignored.
				if (index == IdentificationOffsets.Length)
					break;

				if (!identification.IsEnabled || !identification.IsInstalled)
					continue;

				// Types other than these four do not use up a slot.
				switch (identification.Type)
				{
					case IdentificationType.Pin:
						AppendPin(IdentificationOffsets[index], Screen.Labels);
						index++;
						break;

					case IdentificationType.Rfid:
						AppendRfid(IdentificationOffsets[index], Screen.Labels);
						index++;
						break;

					case IdentificationType.App:
						AppendApp(IdentificationOffsets[index], evseCode, Screen.Labels);
						index++;
						break;

					case IdentificationType.Card:
						AppendCard(IdentificationOffsets[index], Screen.Labels);
						index++;
						break;
				}
			}

			// A third or fourth tile lies off-screen, so the Right button is only offered when
			// there is a second page.
			if (index > 2)
			{
				Screen.Buttons |= ButtonFlags.Right;
			}

			_slidingLabels.AddRange(Screen.Labels.Skip(offset));

			TimeoutAction = Back;

			MapToTransition(RfidButtonId, nameof(Duo_LoginRfid), Level);
			MapToTransition(AppButtonId, nameof(Duo_LoginApp), Level, payload);
			MapToTransition(PinButtonId, nameof(Duo_LoginPin), Level);
			MapToTransition(PricingButtonId, nameof(Duo_Pricing), Level);
			MapToTransition(ChangeLanguageId, nameof(LanguageScreenController), UiLevel.Modal);

			// If a cable is in this EVSE, a payment-master charger sends a preauthorization
			// request and any other charger shows the satellite instructions popup; without a
			// cable the connect-vehicle popup opens.
			Map(CardButtonId, delegate
			{
				var connectorsSemStatus = CommHandler.GetChargerData();
				if (connectorsSemStatus.Evses[payload.EvseId].IsCableInCharger)
				{
					if (settings.Payment.CreditCard.IsPaymentMaster)
					{
						CommHandler.Notify(AppId, new PaymentPreauthorizationRequest
						{
							ChargerCode = settings.Gui.ChargePointFriendlyCode,
							ConnectorCode = payload.EvseId.ToString(),
							IsAcCharger = true
						});
					}
					else
					{
						TransitionTo("Payment_SatelliteInstructions", UiLevel.Popup, payload);
					}
				}
				else
				{
					TransitionTo(nameof(Payment_ConnectVehicle), UiLevel.Popup, payload);
				}
			});

			Map(ButtonFlags.Left, OnSlideLeft);
			Map(ButtonFlags.Right, OnSlideRight);
		}

		public ScreenController PreviousController { get; set; }

		private readonly ManualResetEvent _slideLock = new ManualResetEvent(true);
		private readonly List<Label> _slidingLabels = new List<Label>();

		private void OnSlideLeft()
		{
			// A zero timeout makes this return at once, not wait, while the event is unsignalled.
			if (!_slideLock.WaitOne(TimeSpan.Zero))
				return;

			Screen.Buttons &= ~ButtonFlags.Left;
			Screen.Buttons |= ButtonFlags.Right;
			_slideDirection = -1;
			_timer.Restart();
		}

		private void OnSlideRight()
		{
			if (!_slideLock.WaitOne(TimeSpan.Zero))
				return;

			Screen.Buttons &= ~ButtonFlags.Right;
			Screen.Buttons |= ButtonFlags.Left;
			_slideDirection = 1;
			_timer.Restart();
		}

		private void OnSlide()
		{
			// Each tick covers half the remaining distance: sliding right from 0 gives offsets
			// 400, 600, 700, 750, 775, 788, 794, 797, 799, 800.
			var delta = _slideDirection == 1
				? 800 + (_slideOffset - 800) / 2 - _slideOffset
				: _slideOffset / 2 - _slideOffset;

			_slideOffset += delta;

			foreach (var label in _slidingLabels)
			{
				label.Rect.X -= delta;
			}

			// Integer division rounds toward zero, so the last steps are 1 pixel and the offset
			// lands exactly on 0 or 800, which stops the timer.
			if (_slideOffset == 0 || _slideOffset == 800)
			{
				_slideDirection = 0;
				_timer.Stop();
				_slideLock.Set();
			}

			Render();
		}

		private static void AppendRfid(int offset, ICollection<Label> labels)
		{
			labels.Add(new Label
			{
				Rect = new Rect(offset, 100, 200, 200),
				GetText = _ => "g6p/loginRfid",
				Kind = LabelKind.Icon,
				Id = RfidButtonId
			});

			labels.Add(new Label
			{
				Rect = new Rect(offset, 310, 200, 100),
				GetText = c => c.Messages.Duo_LoginRfid,
				Style = FontStyle.Title,
				Id = RfidButtonId,
			});
		}

		private static void AppendApp(int offset, string evseCode, ICollection<Label> labels)
		{
			labels.Add(new Label
			{
				Rect = new Rect(offset, 100, 200, 200),
				GetText = _ => "g6p/loginScanApp",
				Kind = LabelKind.Icon,
				Id = AppButtonId
			});

			// The 140-pixel QR is inset 30 pixels on each side of the 200-pixel icon (30 + 140 +
			// 30 = 200), so it sits centred on it.
			labels.Add(new Label
			{
				Rect = new Rect(offset + 30, 130, 140, 140),
				GetText = _ => evseCode,
				Kind = LabelKind.QR,
				Id = AppButtonId
			});

			labels.Add(new Label
			{
				Rect = new Rect(offset, 310, 200, 100),
				GetText = c => c.Messages.Duo_LoginApp,
				Style = FontStyle.Title,
				Id = AppButtonId
			});
		}

		private static void AppendPin(int offset, ICollection<Label> labels)
		{
			labels.Add(new Label
			{
				Rect = new Rect(offset, 100, 200, 200),
				GetText = _ => "g6p/loginPin",
				Kind = LabelKind.Icon,
				Id = PinButtonId
			});

			labels.Add(new Label
			{
				Rect = new Rect(offset, 310, 200, 100),
				GetText = c => c.Messages.Duo_LoginPin,
				Style = FontStyle.Title,
				Id = PinButtonId,
			});
		}

		private static void AppendCard(int offset, ICollection<Label> labels)
		{
			labels.Add(new Label
			{
				Rect = new Rect(offset, 100, 200, 200),
				GetText = _ => "g6p/loginBankCard",
				Kind = LabelKind.Icon,
				Id = CardButtonId
			});

			labels.Add(new Label
			{
				Rect = new Rect(offset, 310, 200, 100),
				GetText = c => c.Messages.Duo_LoginCard,
				Style = FontStyle.Title,
				Id = CardButtonId
			});
		}
	}
}
