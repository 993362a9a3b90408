/*
 * Screen controllers for a two-connector charger's language picker and its card payment flow. Each
 * constructor builds a ScreenDefinition from positioned labels, then binds button ids, blank taps
 * and timeouts to actions that either close the popup or call TransitionTo. The payment path
 * starts in Payment_LocalOrRemote. It picks a connector and then sends a
 * PaymentPreauthorizationRequest at once, or opens a connector selection screen, or opens
 * Payment_ConnectVehicle, which polls the cable state each second. Payment_CheckingConnector asks
 * the server asynchronously under a one-minute timeout. Failures land in Payment_Error, which
 * hands remote-start errors on to Payment_Troubleshoot. Every BackFromPopup override here sends
 * UserClosedPaymentUiEvent before closing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	/// <summary>
	/// Popup with up to four language buttons in a two-by-two grid (x 40 or 400, y 100 or 200); a
	/// slot whose culture is null is left out.
	/// </summary>
	internal
		class LanguageScreenController : MinimalScreenController
	{
		public LanguageScreenController(ScreenControllerParams args) : base(args)
		{
			// Current is dereferenced without a null check, so a current culture must exist; the
			// four flags compare ids so the active language's button is drawn grey and the others
			// white.
			var c0 = CultureProvider.Current;
			var culture0 = CultureProvider.Get(0);
			var culture1 = CultureProvider.Get(1);
			var culture2 = CultureProvider.Get(2);
			var culture3 = CultureProvider.Get(3);

			bool b0 = culture0?.Id == c0.Id;
			bool b1 = culture1?.Id == c0.Id;
			bool b2 = culture2?.Id == c0.Id;
			bool b3 = culture3?.Id == c0.Id;
			// Labels are appended to this list below, so it has to be created first; an idle
			// timeout closes the popup the same way the back button does.
			Screen = new ScreenDefinition("g6p/plain", null, new List<Label>(), ButtonFlags.BackFromPopup);
			TimeoutAction = BackFromPopup;

			if (culture0 != null)
			{
				// GetText reads LangName from culture0 rather than from the render culture c, so
				// each button shows its language's own name whatever language is active; the
				// leading tab pads the left-aligned text.
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(40, 100, 360, 66),
					GetText = c => "\t" + culture0.Messages.LangName,
					Style = FontStyle.Title,
					Flags = b0 ? LabelFlags.GreyButton : LabelFlags.WhiteButton,
					Alignment = Alignment.Left,
					Id = 1
				});

				// Label id is the slot index plus one, so pressing id 1 sets culture index 0 and
				// then closes the popup.
				Map(1, () =>
				{
					CultureProvider.Set(0);
					BackFromPopup();
				});
			}
			if (culture1 != null)
			{
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(400, 100, 360, 66),
					GetText = c => "\t" + culture1.Messages.LangName,
					Style = FontStyle.Title,
					Flags = b1 ? LabelFlags.GreyButton : LabelFlags.WhiteButton,
					Alignment = Alignment.Left,
					Id = 2
				});

				Map(2, () =>
				{
					CultureProvider.Set(1);
					BackFromPopup();
				});
			}
			if (culture2 != null)
			{
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(40, 200, 360, 66),
					GetText = c => "\t" + culture2.Messages.LangName,
					Style = FontStyle.Title,
					Flags = b2 ? LabelFlags.GreyButton : LabelFlags.WhiteButton,
					Alignment = Alignment.Left,
					Id = 3
				});

				Map(3, () =>
				{
					CultureProvider.Set(2);
					BackFromPopup();
				});
			}
			if (culture3 != null)
			{
				Screen.Labels.Add(new Label
				{
					Rect = new Rect(400, 200, 360, 66),
					GetText = c => "\t" + culture3.Messages.LangName,
					Style = FontStyle.Title,
					Flags = b3 ? LabelFlags.GreyButton : LabelFlags.WhiteButton,
					Alignment = Alignment.Left,
					Id = 4
				});

				Map(4, () =>
				{
					CultureProvider.Set(3);
					BackFromPopup();
				});
			}

		}
	}
	/// <summary>
	/// Confirmation popup showing a tick icon and the accepted-card message, closed through the
	/// back button.
	/// </summary>
	internal class Payment_BankCardAccepted : MinimalScreenController
	{
		public Payment_BankCardAccepted(ScreenControllerParams args) : base(args)
		{
			Screen = new ScreenDefinition("g6p/plain", null,
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(333, 150, 135, 92),
						GetText = c => "g6p/tick",
						Kind = LabelKind.Icon
					},
					new Label
					{
						Rect = new Rect(25, 320, 750, 50),
						GetText = c => string.Format(c.Messages.Duo_PaymentBankCardAccepted, Array.Empty<object>()),
						Style = FontStyle.Title
					},
				},
				ButtonFlags.BackFromPopup
			);
		}

		/// <summary>
		/// The notification goes out before the base close, so the payment side learns the UI was
		/// dismissed.
		/// </summary>
		protected override void BackFromPopup()
		{
			CommHandler.Notify(AppId, new UserClosedPaymentUiEvent());
			base.BackFromPopup();
		}
	}
	/// <summary>
	/// Two-phase screen: first a tick for four seconds, then an invoice overlay with a text link
	/// and a QR code that closes itself after 30 seconds.
	/// </summary>
	internal class Payment_ChargingStarted : MinimalScreenController
	{
		/// <summary>
		/// Kept as a field so ShowOverlay can remove this exact instance from the label list.
		/// </summary>
		private readonly Label _tickLabel;
		private ScreenControllerTimer _closeTimer;

		public Payment_ChargingStarted(ScreenControllerParams args) : base(args)
		{
			// The payload supplies PaymentCode for the connector line, so any other payload type
			// is rejected.
			var payload = args.Payload as PaymentConnectorData;
			if (payload == null) throw new ArgumentNullException(nameof(args.Payload));

			_tickLabel = new Label
			{
				Rect = new Rect(333, 230, 135, 92),
				GetText = c => "g6p/tick",
				Kind = LabelKind.Icon
			};

			Screen = new ScreenDefinition("g6p/charging-charging", null,
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(20, 20, 760, 40),
						GetText = c => c.Messages.Duo_PaymentChargingStartedTitle,
						Style = FontStyle.Title
					},
					new Label
					{
						Rect = new Rect(20, 70, 760, 40),
						GetText = c => string.Format(c.Messages.Duo_PaymentChargingStartedOnConnector, payload.PaymentCode),
						Style = FontStyle.Plain
					},
					_tickLabel,
				},
				ButtonFlags.None
			);

			// Whichever comes first, a tap on the screen or the four-second timeout, switches to
			// the overlay phase.
			MapBlank(ShowOverlay);
			TimeoutAction = ShowOverlay;
			Timeout = TimeSpan.FromSeconds(4);
		}

		/// <summary>
		/// Rebuilds the live label list in place: the tick is dropped, then the overlay image, the
		/// invoice text and the QR code are added on top of the existing labels.
		/// </summary>
		private void ShowOverlay()
		{
			Screen.Labels.Remove(_tickLabel);

			Screen.Labels.Add(new Label
			{
				Rect = new Rect(0, 134, 800, 346),
				GetText = c => "g6p/charging-overlay",
				Kind = LabelKind.Icon
			});

			// Read once, so the text and the QR code show the same endpoint.
			string invoiceUrl = GuiSettingsProvider.Settings.Payment.CreditCard.InvoiceEndpoint;
			Screen.Labels.Add(new Label()
			{
				Rect = new Rect(300, 220, 480, 300),
				GetText = c => string.Format(c.Messages.Duo_PaymentInvoice, invoiceUrl),
				Style = FontStyle.Plain
			});

			Screen.Labels.Add(new Label()
			{
				Rect = new Rect(40, 200, 240, 240),
				GetText = _ => invoiceUrl,
				Kind = LabelKind.QR
			});

			// From now on a tap closes the popup, and the 30-second timer closes it if nobody
			// taps.
			MapBlank(BackFromPopup);
			_closeTimer = CreateTimer(TimeSpan.FromSeconds(30), BackFromPopup);

			// The labels changed after the screen was first shown, so it is redrawn explicitly.
			Render();
		}

		protected override void BackFromPopup()
		{
			// _closeTimer is only created in ShowOverlay, so it is still null if the popup closes
			// during the tick phase.
			_closeTimer?.Stop();
			CommHandler.Notify(AppId, new UserClosedPaymentUiEvent());
			base.BackFromPopup();
		}

	}
	/// <summary>
	/// Shows a "checking" message while the server validates the charger and connector codes, then
	/// starts preauthorization or shows an error.
	/// </summary>
	internal class Payment_CheckingConnector : MinimalScreenController
	{
		private static readonly ILogger _log = LoggerFactory.CreateLogger();
		private static readonly TimeSpan ConnectorCheckTimeout = TimeSpan.FromMinutes(1);

		private readonly PaymentConnectorData _payload;

		public Payment_CheckingConnector(ScreenControllerParams args) : base(args)
		{
			_payload = args.Payload as PaymentConnectorData;
			// ChargerCode and ConnectorCode from the payload feed both the request and any error
			// screen.
			if (_payload == null) throw new ArgumentException(nameof(args));

			Screen = new ScreenDefinition("g6p/plain", null,
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(50, 180, 700, 280),
						GetText = c => string.Format(c.Messages.Duo_PaymentCheckingConnector, _payload.PaymentCode),
						Style = FontStyle.Title
					}
				},
				ButtonFlags.None
			);

			// The call runs on a pool thread so the constructor returns and the screen can render
			// at once.
			Task.Run(async () =>
			{
				try
				{
					var response = await CommHandler.CallAsync<PaymentConnectorCheckResponse>(
						AppId,
						new PaymentConnectorCheckRequest(_payload.ChargerCode, _payload.ConnectorCode));

					// A response can arrive after the timeout or the user has already moved on; it
					// is then discarded instead of driving a screen that is gone.
					if (!IsActive)
					{
						_log.Warn("CommHandler.CallAsync<PaymentConnectorCheckResponse> returned, but controller is no longer active. Aborting.");
						return;
					}

					// Comm request succeeded

					if (response.Error == PaymentError.None)
						CommHandler.Notify(AppId, new PaymentPreauthorizationRequest()
						{
							ChargerCode = _payload.ChargerCode,
							ConnectorCode = _payload.ConnectorCode,
							IsAcCharger = response.IsAcCharger
						});
					else
						// Server responded with an error
						TransitionTo(nameof(Payment_Error),
							UiLevel.Privileged,
							new PaymentErrorData(response.Error, _payload.ChargerCode, _payload.ConnectorCode));
				}
				catch (Exception e)
				{
					// Exceptions are only logged; if the controller is still active, the
					// one-minute timer later reports the failure as CommunicationError.
					_log.Error(e);
				}
			});

			// Add timeout
			CreateTimer(ConnectorCheckTimeout, HandleTimeout);
		}

		/// <summary>
		/// A missing answer is treated the same as a communication failure, so the error screen
		/// shows the try-again message.
		/// </summary>
		private void HandleTimeout()
		{
			_log.Warn($"CommHandler.CallAsync<PaymentConnectorCheckResponse> timed out after {ConnectorCheckTimeout}");
			TransitionTo(
				nameof(Payment_Error),
				UiLevel.Privileged,
				new PaymentErrorData(PaymentError.CommunicationError, _payload.ChargerCode, _payload.ConnectorCode));
		}

		protected override void BackFromPopup()
		{
			CommHandler.Notify(AppId, new UserClosedPaymentUiEvent());
			base.BackFromPopup();
		}
	}
	/// <summary>
	/// Asks the driver to plug into connector _evseId and polls each second until a cable is
	/// detected.
	/// </summary>
	internal class Payment_ConnectVehicle : MinimalScreenController
	{
		private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(1);
		private readonly ScreenControllerTimer _statusTimer;
		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		private readonly EvseGuiTriggerData _payload;
		private readonly int _evseId;

		private readonly bool _isPaymentMaster;
		private bool _wasPaymentPreauthorizationRequestSent;

		public Payment_ConnectVehicle(ScreenControllerParams args) : base(args)
		{
			// A hard cast, so a payload of any other type throws InvalidCastException here.
			_payload = (EvseGuiTriggerData)args.Payload;
			_evseId = _payload.EvseId;
			_isPaymentMaster = GuiSettingsProvider.Settings.Payment.CreditCard.IsPaymentMaster;
			// The timer is created here but only started in Activate, so polling begins when the
			// screen is shown.
			_statusTimer = CreateTimer();

			// Evse id 1 picks the socket-1 image; any other id picks socket 2.
			Screen = new ScreenDefinition("g6p/plain", _evseId == 1 ? "g6p/connectSocket1" : "g6p/connectSocket2",
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(20, 320, 760, 40),
						GetText = c => string.Format(c.Messages.Duo_PaymentConnectVehicleTitle, _evseId),
						Style = FontStyle.Title
					},
					new Label
					{
						Rect = new Rect(670, 380, 110, 89),
						GetText = _ => "g6p/mastercard",
						Kind = LabelKind.Icon
					},
					new Label
					{
						Rect = new Rect(550, 400, 109, 49),
						GetText = _ => "g6p/visa",
						Kind = LabelKind.Icon
					}
				},
				ButtonFlags.BackFromPopup
			);
		}

		protected override void BackFromPopup()
		{
			CommHandler.Notify(AppId, new UserClosedPaymentUiEvent());
			base.BackFromPopup();
		}

		/// <summary>
		/// Checks once at once so an already-plugged cable acts without waiting a full interval,
		/// then hands OnStatusUpdate to the status timer.
		/// </summary>
		public override void Activate()
		{
			base.Activate();
			OnStatusUpdate();
			_statusTimer.Set(StatusUpdateInterval, OnStatusUpdate, true);
		}

		/// <summary>
		/// With a cable in: a payment master sends the preauthorization request itself, and any
		/// other unit transitions to the satellite instructions with the same payload.
		/// </summary>
		private void OnStatusUpdate()
		{
			try
			{
				// Evses is indexed by evse id; a failure such as a missing entry is logged, and
				// the next tick tries again.
				var evseData = CommHandler.GetChargerData().Evses[_evseId];

				if (evseData.IsCableInCharger)
				{
					if (_isPaymentMaster)
					{
						if (!_wasPaymentPreauthorizationRequestSent)
						{
							CommHandler.Notify(AppId, new PaymentPreauthorizationRequest()
							{
								ChargerCode = GuiSettingsProvider.Settings.Gui.ChargePointFriendlyCode,
								ConnectorCode = _evseId.ToString(),
								IsAcCharger = true
							});
							// The flag and the Stop together keep a tick that was already queued
							// from sending a second request.
							_wasPaymentPreauthorizationRequestSent = true;
							_statusTimer.Stop();
						}
					}
					else
					{
						TransitionTo(
							nameof(Payment_SatelliteInstructions),
							UiLevel.Privileged,
							_payload);
					}
				}
			}
			catch (Exception e)
			{
				_log.Error(e);
			}
		}

	}
	/// <summary>
	/// Shows a localized message for a PaymentError with an OK button that closes the popup.
	/// </summary>
	internal class Payment_Error : MinimalScreenController
	{
		private const int ButtonId = 1;

		public Payment_Error(ScreenControllerParams args) : base(args)
		{
			var payload = args.Payload as PaymentErrorData;
			if (payload == null) throw new ArgumentException(nameof(args));

			// Navigate to Payment_Troubleshoot for remote start errors
			bool afterRemoteStart =
				payload.Error == PaymentError.ChargingStartedOnSatelliteRejected ||
				payload.Error == PaymentError.ChargingStartedOnSatelliteMissing ||
				payload.Error == PaymentError.ChargingStartedOnSatelliteTimeout;

			// These three remote-start errors go to Payment_Troubleshoot, and the return leaves
			// Screen unset for them.
			if (afterRemoteStart)
			{
				TransitionTo(
					nameof(Payment_Troubleshoot),
					UiLevel.Privileged,
					payload);
				return;
			}


			// afterRemoteStart is always false past the return above, so each ternary below takes
			// its second branch, giving the Duo_PaymentError title, the 25,150,750,250 text box
			// and the OK button; GetIcon matches only the same three errors, so it returns null
			// here.
			Screen = new ScreenDefinition("g6p/plain", GetIcon(payload),
				new List<Label>
				{
					new Label
					{
						Rect = new Rect(20, 20, 760, 40),
						GetText = c => afterRemoteStart? c.Messages.Duo_PaymentRemoteStartTitle : c.Messages.Duo_PaymentError,
						Style = FontStyle.Title
					},
					new Label
					{
						Rect = afterRemoteStart ? new Rect(25, 320, 750, 50) : new Rect(25, 150, 750, 250),
						GetText = c => GetErrorDescription(payload, c),
						Style = FontStyle.Plain
					},
					new Label
					{
						Rect = new Rect(220, 400, 360, 66),
						GetText = c => afterRemoteStart ? c.Messages.Duo_PaymentTroubleshootButton : c.Messages.Duo_PaymentTroubleshootOkButton,
						Style = FontStyle.Title,
						Flags = LabelFlags.WhiteButton,
						Colour = Colour.Black,
						Id = ButtonId
					}
				},
				ButtonFlags.None
			);

			// The single button closes the popup, which also sends UserClosedPaymentUiEvent.
			Map(ButtonId, BackFromPopup);
		}

		protected override void BackFromPopup()
		{
			CommHandler.Notify(AppId, new UserClosedPaymentUiEvent());
			base.BackFromPopup();
		}

		/// <summary>
		/// Picks the icon for the remote-start errors: the missing and timeout errors share one
		/// icon, and every other error gets none.
		/// </summary>
		private string GetIcon(PaymentErrorData payload)
		{
			switch (payload.Error)
			{
				case PaymentError.ChargingStartedOnSatelliteMissing:
					return "g6p/noConnectorResponseRemote";
				case PaymentError.ChargingStartedOnSatelliteTimeout:
					return "g6p/noConnectorResponseRemote";
				case PaymentError.ChargingStartedOnSatelliteRejected:
					return "g6p/noVehicleResponseRemote";
			}

			return null;
		}

		/// <summary>
		/// Maps each error to its message, inserting ChargerCode, ConnectorCode or PaymentCode
		/// where the text needs it; AuthorizationExpired inserts the configured authorization
		/// timeout, and an unmapped error shows its enum name so the gap is visible on screen.
		/// </summary>
		private string GetErrorDescription(PaymentErrorData payload, Culture culture)
		{
			switch (payload.Error)
			{
				case PaymentError.CommunicationError:
					return culture.Messages.Duo_PaymentCommunicationErrorTryAgain;
				case PaymentError.ConnectorError:
					return culture.Messages.Duo_PaymentErrorTryAnotherConnector;
				case PaymentError.TransactionNotPossible:
					return culture.Messages.Duo_PaymentNotPossible;
				case PaymentError.SatelliteNotFound:
					return string.Format(culture.Messages.Duo_PaymentErrorNoSuchSatellite, payload.ChargerCode);
				case PaymentError.ConnectorNotFound:
					return string.Format(culture.Messages.Duo_PaymentErrorNoSuchConnector, payload.ConnectorCode);
				case PaymentError.ConnectorBusy:
					return string.Format(culture.Messages.Duo_PaymentErrorConnectorNotAvailable, payload.PaymentCode);
				case PaymentError.ConnectorOffline:
					return string.Format(culture.Messages.Duo_PaymentErrorCommunicationNotEstablished, payload.PaymentCode);
				case PaymentError.PreauthorizationCanceled:
					return culture.Messages.Duo_PaymentErrorPreauthCanceled;
				case PaymentError.InvalidCreditCard:
					return culture.Messages.Duo_PaymentErrorInvalidCard;
				case PaymentError.CardDeclined:
					return culture.Messages.Duo_PaymentDeclined;
				case PaymentError.CardNotInTerminal:
					return culture.Messages.Duo_PaymentErrorNoCard;
				case PaymentError.PreauthorizationError:
					return culture.Messages.Duo_PaymentPreauthError;
				case PaymentError.RejectedByPaymentCenter:
					return culture.Messages.Duo_PaymentCenterRejectedPreauth;
				case PaymentError.AuthorizationExpired:
					return string.Format(culture.Messages.Duo_PaymentAuthorizationExpired, GuiSettingsProvider.Settings.Authorization.AuthorizationTimeout);
				case PaymentError.ChargingStartedOnSatelliteMissing:
					return culture.Messages.Duo_PaymentChargingStartedOnSatelliteMissing;
				case PaymentError.ChargingStartedOnSatelliteTimeout:
					return string.Format(culture.Messages.Duo_PaymentChargingStartedOnSatelliteTimeout, payload.PaymentCode);
				case PaymentError.ChargingStartedOnSatelliteRejected:
					return culture.Messages.Duo_PaymentChargingStartedOnSatelliteRejected;
				case PaymentError.AllConnectorsBusy:
					return culture.Messages.Duo_PaymentNoConnectorAvailable;
				default:
					return $"Missing message for [{payload.Error}]";
			}
		}
	}
	/// <summary>
	/// Lets the user charge here or at another charger, with an optional pricing button;
	/// PreviousController is what Back returns to.
	/// </summary>
	internal class Payment_LocalOrRemote : MinimalScreenController, ICanGoBack
	{
		public ScreenController PreviousController { get; set; }

		private const int PricingButtonId = 1;
		private const int ChargeLocallyButtonId = 2;
		private const int ChargeRemotelyButtonId = 3;

		public Payment_LocalOrRemote(ScreenControllerParams args) : base(args)
		{
			var settings = GuiSettingsProvider.Settings;

			Screen = new ScreenDefinition("g6p/plain", null,
				new List<Label>
				{
					// Left icon
					new Label
					{
						Rect = new Rect(20, 90, 360, 100),
						Kind = LabelKind.Icon,
						GetText = _ => "g6p/payConnectLeft"
					},
					// Right icon
					new Label
					{
						Rect = new Rect(380, 90, 420, 100),
						Kind = LabelKind.Icon,
						GetText = _ => "g6p/payConnectRight"
					},
					//Charge locally button
					new Label
					{
						Rect = new Rect(25, 250, 355, 120),
                         GetText = c => c.Messages.Duo_PaymentSelectLocallyText,
						Flags = LabelFlags.TallButton,
						Style = FontStyle.Title,
						Colour = Colour.Black,
						Id = ChargeLocallyButtonId
					},
					//Charge remotely button
					new Label
					{
						Rect = new Rect(420, 250, 355, 120),
						GetText = c => c.Messages.Duo_PaymentSelectRemotelyText,
						Flags = LabelFlags.TallButton,
						Style = FontStyle.Title,
						Colour = Colour.Black,
						Id = ChargeRemotelyButtonId
					}
				},
				ButtonFlags.Back
			); ;

			// Handle pricing button
			if (settings.Payment.Pricing.Text != null && settings.Payment.Pricing.Url != null ||
				settings.Payment.Pricing.Items != null)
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

			// Idle timeout uses Back, not BackFromPopup, so no UserClosedPaymentUiEvent is sent
			// from this screen.
			TimeoutAction = Back;
			Map(ChargeLocallyButtonId, () => ToLocalCharging());
			MapToTransition(ChargeRemotelyButtonId, nameof(Payment_SelectConnector), Level);
			// Mapped even when the pricing label was not added; without the label there is nothing
			// to press.
			MapToTransition(PricingButtonId, nameof(Duo_Pricing), Level);
		}

		/// <summary>
		/// Chooses a local connector: busy ones are excluded, and when the choice is unclear the
		/// user picks one.
		/// </summary>
		private void ToLocalCharging()
		{
			var charger = CommHandler.GetChargerData();
			var evse1 = charger.Evses[1];
			var evse2 = charger.Evses[2];
			int evseId = 0;
			// A connector counts as unusable if it has a session, any fault flag, or a Faulted,
			// Reserved, Unavailable or Unknown state.
			bool isFault1 = evse1.HasSession || evse1.FaultFlags != EvseFaultFlags.None
											 || evse1.EvseState == EvseState.Faulted
											 || evse1.EvseState == EvseState.Reserved
											 || evse1.EvseState == EvseState.Unavailable
											 || evse1.EvseState == EvseState.Unknown;
			bool isFault2 = evse2.HasSession || evse2.FaultFlags != EvseFaultFlags.None
											 || evse2.EvseState == EvseState.Faulted
											 || evse2.EvseState == EvseState.Reserved
											 || evse2.EvseState == EvseState.Unavailable
											 || evse2.EvseState == EvseState.Unknown;
			if (isFault1 && isFault2)
			{
				// Codes are empty because no single connector is involved; AllConnectorsBusy needs
				// neither of them for its message.
				TransitionTo(nameof(Payment_Error), Level,
				 new PaymentErrorData(PaymentError.AllConnectorsBusy, "", ""));
				return;
			}
			// Worked cases: evse1 Available with evse2 Unplugged gives 1, and the reverse gives 2;
			// both Available or both Unplugged give 0, and so does any other mix, since evseId
			// starts at 0.
			if (isFault1)
				evseId = 2;
			else if (isFault2)
				evseId = 1;
			else if (evse1.EvseState == EvseState.Available && evse2.EvseState == EvseState.Unplugged)
				evseId = 1;
			else if (evse2.EvseState == EvseState.Available && evse1.EvseState == EvseState.Unplugged)
				evseId = 2;
			else if (evse1.EvseState == EvseState.Unplugged && evse2.EvseState == EvseState.Unplugged ||
					evse1.EvseState == EvseState.Available && evse2.EvseState == EvseState.Available)
				evseId = 0;
			// Zero means no single obvious connector, so the selection screen decides.
			if (evseId == 0)
			{
				TransitionTo(nameof(Payment_SelectLocalConnector), Level, null);
				return;
			}

			// A cable already in the chosen connector goes straight to preauthorization; otherwise
			// the user is first asked to connect the vehicle.
			if (charger.Evses[evseId].IsCableInCharger)
			{
				CommHandler.Notify(AppId, new PaymentPreauthorizationRequest()
				{
					ChargerCode = GuiSettingsProvider.Settings.Gui.ChargePointFriendlyCode,
					ConnectorCode = evseId.ToString(),
					IsAcCharger = true
				});
				return;
			}
			TransitionTo(
						nameof(Payment_ConnectVehicle),
						Level,
						new EvseGuiTriggerData(evseId));

		}
	}
}
