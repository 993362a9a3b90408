using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
	/// <summary>
	/// Status screen for a two-socket charger: one half per EVSE, rebuilt every second from the
	/// latest charger data, with a language button and, on the payment master, a pay-here button.
	/// </summary>
	internal class Duo_Status : MinimalScreenController
	{
		/// <summary>
		/// Drives both the redraw rate and how soon a newly started session is noticed and sent to
		/// the login screen.
		/// </summary>
		private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(1);


		/// <summary>
		/// ID of the button activating the left EVSE
		/// </summary>
		private const int LeftDetailsId = 1;

		/// <summary>
		/// Logger
		/// </summary>
		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		/// <summary>
		/// ID of the button activating the right EVSE
		/// </summary>
		private const int RightDetailsId = 2;

		/// <summary>
		/// ID of the button changing the language
		/// </summary>
		private const int ChangeLanguageId = 3;

		/// <summary>
		/// ID of The button shown only when this is the payment master charger
		/// </summary>
		private const int PayHereId = 4;

		/// <summary>
		/// Timer used for peridiodic status updates
		/// </summary>
		private readonly ScreenControllerTimer _statusTimer;

		/// <summary>
		/// Whether this charger is the payment master
		/// </summary>
		private readonly bool _isPaymentMaster;

		/// <summary>
		/// Maximum power the charger can supply to the first EVSE
		/// </summary>
		private readonly float _maxPower1;

		/// <summary>
		/// Maximum power the charger can supply to the second EVSE
		/// </summary>
		private readonly float _maxPower2;

		/// <summary>
		/// Cached drawing data of the last (incomplete) status update
		/// </summary>
		private volatile ChargerData _chargerData;

		/// <summary>
		/// Guards screen access
		/// </summary>
		private readonly object _screenLock = new object();


		/// <summary>
		/// Maximum powers are computed once here from settings, so a settings change only shows
		/// once the controller is recreated. Settings must define EVSEs 1 and 2, each with at least
		/// one connector, or construction throws.
		/// </summary>
		public Duo_Status(ScreenControllerParams args): base(args)
		{
			var settings = GuiSettingsProvider.Settings;
			var evse1 = settings.Evses.GetEvseById(1);
			var evse2 = settings.Evses.GetEvseById(2);
			// The flag passed to ToKw is true when the EVSE is not on a single phase, so the same
			// current gives a higher power on a three-phase connection.
			_maxPower1 = Utils.ToKw((float)evse1.Connectors.First().CustomMaxCurrent, !evse1.GridConnection.ConnectedToASinglePhase);
			_maxPower2 = Utils.ToKw((float)evse2.Connectors.First().CustomMaxCurrent, !evse2.GridConnection.ConnectedToASinglePhase);

			_statusTimer = CreateTimer();
			TimeoutAction = OpenScreenSaver;
			Map(LeftDetailsId, ActivateLeft);
			Map(RightDetailsId, ActivateRight);
			MapToTransition(ChangeLanguageId, GuiTransId.LanguageScreenController, UiLevel.Configuration);
			// Read once; BuildScreen uses the same value to decide whether to draw the pay-here
			// label, so the mapping and the label always agree.
			_isPaymentMaster = GuiSettingsProvider.Settings.Payment.CreditCard.IsPaymentMaster;
			if (_isPaymentMaster)
				MapToTransition(PayHereId, GuiTransId.Payment_LocalOrRemote, UiLevel.Payment);
		}


		/// <summary>
		/// The status is fetched once right away so the screen has content before the first timer
		/// tick a second later.
		/// </summary>
		public override void Activate()
		{
			base.Activate();
			OnStatusUpdate();
			_statusTimer.Set(StatusUpdateInterval, OnStatusUpdate, recurring:true);
		}


		/// <summary>
		/// Processes a periodic charger status update
		/// </summary>
		private void OnStatusUpdate()
		{
			// Any failure, such as missing EVSE data or a communication error, is logged and
			// skipped so the repeating timer keeps running; the screen then keeps its last
			// content.
			try
			{
				// Obtain the status
				var chargerData = CommHandler.GetChargerData();

				// See if any of the evses has just started a session
				var prevChargerData = _chargerData;
				// The cache is stored before the transition check so ActivateHalf sees the newest
				// state even when this update leaves the screen.
				_chargerData = chargerData; // cache chargerData for a later activation of the EVSEs
				// The first update after construction has nothing to compare with, so an EVSE
				// already in Preparing then does not trigger a login. When authorisation is not
				// active, no automatic login is offered.
				if (prevChargerData != null && chargerData.Pfc.AuthorisationType != AuthorizationType.NotActive)
					foreach (var (evseId, evseData) in chargerData.Evses)
						if (evseData.EvseState == EvseState.Preparing && prevChargerData.Evses.TryGetValue(evseId, out var prevEvseData) && prevEvseData.EvseState != EvseState.Preparing)
						{
							// Only a change into Preparing counts, so an EVSE that stays in
							// Preparing does not send the user back to login on every tick. Only
							// the first such EVSE is handled, and nothing is redrawn.
							TransitionTo(GuiTransId.Duo_Login, Level, new EvseGuiTriggerData(evseId));
							return;
						}

				// Build and render the screen
				lock (_screenLock)
					BuildScreen(chargerData.Evses);
				// Render runs outside the lock, so it may draw a Screen that another build has
				// already replaced.
				Render();
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}
		}


		/// <summary>
		/// Builds the entire status screen
		/// </summary>
		private void BuildScreen(IReadOnlyDictionary<int, EvseData> statusEvses)
		{
			// One timestamp for both EVSEs, so both running-session durations are measured at the
			// same instant.
			var now = DateTime.UtcNow;
			// Both EVSE IDs 1 and 2 must be present in the status; if one is missing the indexer
			// throws, and OnStatusUpdate logs the error.
			var evse1 = statusEvses[1];
			var evse2 = statusEvses[2];
			// A new definition is built each update, so no label from the previous state remains
			// on screen.
			Screen = new ScreenDefinition("g6p/status", null, new List<Label>(), ButtonFlags.ChangeLanguage);
			Screen.Labels.Add(new()
			{
				Rect = GuiConst.ChangeLanguageLabelRect,
				GetText = c => c.Messages.LangCode.ToUpper(),
				Id = ChangeLanguageId,
			});
			MapToTransition(ChangeLanguageId, GuiTransId.LanguageScreenController, UiLevel.Configuration);

			// Login prompts or session information for both EVSEs
			if (evse1.HasSession)
			{
				// A session that has not ended runs up to now. For example, a start 1 h 5 min 30 s
				// ago shows as hours 1, minutes 5, seconds 30; hours come from TotalHours, so a
				// 26-hour session shows 26, not 2.
				var sessionDuration = (evse1.EndTime ?? now) - evse1.StartTime;
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(20, 20, 360, 40),
					GetText = c => string.Format(c.Messages.Duo_StatusSessionTitle, 1),
					Style = FontStyle.Title,
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(20, 60, 360, 40),
					GetText = c => string.Format(c.Messages.Duo_StatusSessionTime, (int)sessionDuration.TotalHours, sessionDuration.Minutes, sessionDuration.Seconds),
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(20, 160, 360, 100),
					GetText = c => string.Format(c.Format, "{0:0.0}", evse1.Energy),
					Style = FontStyle.Data,
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(20, 260, 360, 40),
					GetText = c => c.Messages.Duo_StatusEnergyConsumed,
				});
			}
			else
			{
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(20, 20, 360, 40),
					GetText = c => c.Messages.Duo_StatusConnectCable,
					Style = FontStyle.Title,
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(20, 120, 360, 100),
					Kind  = LabelKind.Icon,
					GetText = _ => "g6p/connectSocket1",
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(20, 260, 360, 40),
					GetText = c => string.Format(c.Format, c.Messages.Duo_StatusMaxPower, _maxPower1),
				});
			}

			// Button 1 state
			var (button1Text, button1Flags) = ButtonForEvseState(evse1.EvseState);
			Screen.Labels.Add(new() // EVSE 1 button
			{
				Rect   = new Rect(20, 320, 355, 66),
				GetText  = c => "1 " + button1Text(c),
				Flags = button1Flags,
				Style = FontStyle.Title,
				Colour = Colour.White,
			});
			// This touch target covers the whole left half, including the EVSE 1 button, so any
			// touch on that half goes to ActivateLeft.
			Screen.Labels.Add(new()  // Touch target for EVSE1
			{
				Rect = new Rect(20, 20, 360, 380),
				Id = LeftDetailsId,
			});

			if (evse2.HasSession)
			{
				var sessionDuration = (evse2.EndTime ?? now) - evse2.StartTime;
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(420, 20, 360, 40),
					GetText = c => string.Format(c.Messages.Duo_StatusSessionTitle, 2),
					Style = FontStyle.Title,
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(420, 60, 360, 40),
					GetText = c => string.Format(c.Messages.Duo_StatusSessionTime, (int)sessionDuration.TotalHours, sessionDuration.Minutes, sessionDuration.Seconds),
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(420, 160, 360, 100),
					GetText  = c => string.Format(c.Format, "{0:0.0}", evse2.Energy),
					Style = FontStyle.Data,
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(420, 260, 360, 40),
					GetText = c => c.Messages.Duo_StatusEnergyConsumed,
				});
			}
			else
			{
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(420, 20, 360, 40),
					GetText = c => c.Messages.Duo_StatusConnectCable,
					Style = FontStyle.Title,
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(420, 120, 360, 100),
					Kind  = LabelKind.Icon,
					GetText = _ => "g6p/connectSocket2",
				});
				Screen.Labels.Add(new()
				{
					Rect  = new Rect(420, 260, 360, 40),
					GetText = c => string.Format(c.Format, c.Messages.Duo_StatusMaxPower, _maxPower2),
				});
			}

			// Button 2 state
			var (button2Text, button2Flags) = ButtonForEvseState(evse2.EvseState);
			Screen.Labels.Add(new() // EVSE 2 button
			{
				Rect   = new Rect(420, 320, 355, 66),
				GetText  = c => "2 " + button2Text(c),
				Flags = button2Flags,
				Style = FontStyle.Title,
				Colour = Colour.White,
			});
			Screen.Labels.Add(new()  // Touch target for EVSE2
			{
				Rect = new Rect(420, 20, 360, 380),
				Id = RightDetailsId,
			});

			if (_isPaymentMaster)
				Screen.Labels.Add(new() // Pay here button
				{
					Rect    = new Rect(220, 400, 360, 66),
					GetText   = c => c.Messages.Duo_PayHere,
					Style   = FontStyle.Title,
					Flags = LabelFlags.WhiteButton,
					Colour  = Colour.Black,
					Id = PayHereId,
				});
		}


		/// <summary>
		/// Activates (in left panel was pressed). Either answers to a login prompt or opens the charging details screen
		/// </summary>
		private void ActivateLeft()
		{
			ActivateHalf(1);
		}


		/// <summary>
		/// Activates (in right panel was pressed). Either answers to a login prompt or opens the charging details screen
		/// </summary>
		private void ActivateRight()
		{
			ActivateHalf(2);
		}


		/// <summary>
		/// Deals with a touch anywhere on the status screen
		/// </summary>
		private void ActivateHalf(int evseId)
		{
			// The last cached status is used, not a fresh one, so the action follows the state the
			// user saw. A touch before the first successful update finds no cached data and
			// throws.
			var chargerData = _chargerData;
			switch (chargerData.Evses[evseId].EvseState)
			{
				case EvseState.Available:
				case EvseState.Preparing:
					// With authorisation inactive, a touch on an available EVSE does nothing.
					if (chargerData.Pfc.AuthorisationType != AuthorizationType.NotActive)
						TransitionTo(GuiTransId.Duo_Login, Level, new EvseGuiTriggerData(evseId));
					break;
				case EvseState.Charging:
				case EvseState.Finishing:
				case EvseState.SuspendedEv:
				case EvseState.SuspendedEvse:
					TransitionTo(GuiTransId.Duo_ConnectorStatus, Level, new EvseGuiTriggerData(evseId));
					break;
				case EvseState.Faulted:
					TransitionTo(GuiTransId.Duo_ConnectorError, Level, new EvseGuiTriggerData(evseId));
					break;
				// These states have no detail screen, so a touch is ignored on purpose.
				case EvseState.Unknown:
				case EvseState.Unavailable:
				case EvseState.Reserved:
					break;
				default:
					// Reached only by an EvseState value not listed above; ButtonForEvseState
					// instead falls back to the Unknown text.
					throw new ArgumentOutOfRangeException();
			}
		}


		/// <summary>
		/// Determines the appearance of the button and its title based on the evse state
		/// </summary>
		private static (Func<Culture, string> Text, LabelFlags Flags) ButtonForEvseState(EvseState state) =>
			state switch
			{
				EvseState.Available => (c => c.Messages.Duo_StatusAvailable, LabelFlags.AvailableButton),
				EvseState.Charging => (c => c.Messages.Duo_StatusCharging, LabelFlags.ChargingButton),
				EvseState.Faulted => (c => c.Messages.Duo_StatusFaulted, LabelFlags.FaultedButton),
				EvseState.Finishing => (c => c.Messages.Duo_StatusFinishing, LabelFlags.ChargingButton),
				EvseState.Preparing => (c => c.Messages.Duo_StatusPreparing, LabelFlags.AvailableButton),
				EvseState.Reserved => (c => c.Messages.Duo_StatusReserved, LabelFlags.ReservedButton),
				EvseState.Unavailable => (c => c.Messages.Duo_StatusUnavailable, LabelFlags.FaultedButton),
				EvseState.SuspendedEv => (c => c.Messages.Duo_StatusSuspendedEV, LabelFlags.ChargingButton),
				EvseState.SuspendedEvse => (c => c.Messages.Duo_StatusSuspendedEVSE, LabelFlags.ChargingButton),
				_ => (c => c.Messages.Duo_StatusUnknown, LabelFlags.FaultedButton),
			};
	}
}
