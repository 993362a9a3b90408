/*
 * Drives the GUI from the charge point's events: a background thread drains the shared event queue
 * and sends each event one of two ways. User actions from the app become internal events for the
 * charge point logic or settings changes. Internal triggers are offered to the main,
 * authentication and payment workflows in turn. Each workflow that accepts a trigger produces a
 * state change or level close sent through GuiCommunicator. Start connects and shows the first
 * screen before the queue thread runs; Stop ends the queue and says goodbye to the app in the
 * background.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
	internal class GuiController : IGuiController
	{
		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		/// <summary>
		/// The event thread names its triggers after the charger's states, the charge point
		/// workflows (single charger, multi charger, authentication) after their screens. A trigger
		/// listed here is offered to each workflow as these triggers, the first one it permits being
		/// applied.
		/// </summary>
		private static readonly Dictionary<GuiTrigger, GuiTrigger[]> WorkflowTriggers = new Dictionary<GuiTrigger, GuiTrigger[]>
		{
			[GuiTrigger.ChargePointStarted] = new[] { GuiTrigger.Start },
			[GuiTrigger.EVSE_Preparing] = new[] { GuiTrigger.CablePlugged, GuiTrigger.ChargerPlugged, GuiTrigger.DetectCable },
			[GuiTrigger.EVSE_ChargingStarted] = new[] { GuiTrigger.ChargingStarted, GuiTrigger.CarConnected },
			[GuiTrigger.EVSE_ChargingResumed] = new[] { GuiTrigger.ChargerResumed },
			[GuiTrigger.EVSE_ChargingSuspendedByEv] = new[] { GuiTrigger.ChargerSuspendedEv },
			[GuiTrigger.EVSE_ChargingSuspendedByEvse] = new[] { GuiTrigger.ChargerSuspendedEvse },
			[GuiTrigger.EVSE_ChargingStopped] = new[] { GuiTrigger.ChargerStopped, GuiTrigger.FinishCleanUp },
			[GuiTrigger.EVSE_ChargingFinishing] = new[] { GuiTrigger.ChargerStopped, GuiTrigger.FinishCleanUp },
			[GuiTrigger.EVSE_Available] = new[] { GuiTrigger.ChargerUnplugged, GuiTrigger.Stop },
			[GuiTrigger.EVSE_Faulted] = new[] { GuiTrigger.ToFaulted, GuiTrigger.LidOpen },
			[GuiTrigger.Auth_WaitingForAuthResponse] = new[] { GuiTrigger.Authenticate, GuiTrigger.AuthenticationStarted },
			[GuiTrigger.Auth_AuthorizationAccepted] = new[] { GuiTrigger.UserAuthorized, GuiTrigger.AuthorizationAccepted, GuiTrigger.Authenticated },
			[GuiTrigger.AuthAcceptedWhileCharging] = new[] { GuiTrigger.AuthorizationAccepted },
			[GuiTrigger.AuthRejectedWhileCharging] = new[] { GuiTrigger.AuthenticationServiceTimeout, GuiTrigger.AuthenticationFailed },
			[GuiTrigger.Auth_AuthorizationFailed] = new[] { GuiTrigger.CardNotWorking, GuiTrigger.AuthenticationTimeout },
			[GuiTrigger.AuthTimedOut] = new[] { GuiTrigger.AuthenticationTimeout },
			[GuiTrigger.PFC_WaitingForCableInCar] = new[] { GuiTrigger.CablePlugged, GuiTrigger.DetectCable },
			[GuiTrigger.PFC_WaitingForCarToStart] = new[] { GuiTrigger.CablePluggedInCar },
		};

		/// <summary>
		/// The payment service's triggers as the payment workflow names them. The payment workflow
		/// gets only these, so a charging session without payment never opens the payment screens.
		/// </summary>
		private static readonly Dictionary<GuiTrigger, GuiTrigger> PaymentWorkflowTriggers = new Dictionary<GuiTrigger, GuiTrigger>
		{
			[GuiTrigger.Payment_CheckingConnector] = GuiTrigger.StartSessionConfirmed,
			[GuiTrigger.Payment_PreauthorizationRunning] = GuiTrigger.PaymentRequested,
			[GuiTrigger.Payment_WaitingForChargingStartedOnSatellite] = GuiTrigger.PreparationStarted,
			[GuiTrigger.Payment_ChargingStarted] = GuiTrigger.ChargingStarted,
			[GuiTrigger.Payment_Error] = GuiTrigger.ApplicationError,
			[GuiTrigger.Payment_StartChargingTimeout] = GuiTrigger.ApplicationError,
			[GuiTrigger.Payment_PreauthCanceled] = GuiTrigger.UserClosedPaymentUi,
		};

		private readonly GuiCommunicator _guiCommunicator;
		private readonly IGuiWorkflow _workflow;
		private readonly IGuiWorkflowFocus _focus;
		private readonly IAuthenticationGuiWorkflow _authWorkflow;
		private readonly PaymentGuiWorkflow _paymentWorkflow;
		private readonly IInternalEventQueueAccess _internalQueue;

		public GuiController(GuiCommunicator guiCommunicator, IGuiWorkflow workflow, IGuiWorkflowFocus focus,
			IAuthenticationGuiWorkflow authWorkflow, PaymentGuiWorkflow paymentWorkflow, BlockingCollection<GuiTriggerEvent> eventQueue,
			IInternalEventQueueAccess internalQueue)
		{
			_guiCommunicator = guiCommunicator;
			_workflow = workflow;
			_focus = focus;
			_authWorkflow = authWorkflow;
			_paymentWorkflow = paymentWorkflow;
			_internalQueue = internalQueue;
			EventQueue = eventQueue;
		}

		public BlockingCollection<GuiTriggerEvent> EventQueue { get;}

		private void KeepCheckingEventQueue()
		{
			// GetConsumingEnumerable blocks while the queue is empty and ends only once
			// CompleteAdding has been called and the queue is drained; the catch keeps one failing
			// event from ending the loop.
			foreach (var guiTriggerEvent in EventQueue.GetConsumingEnumerable())
			{
				try
				{
					if (guiTriggerEvent.IsInternal)
					{
						MakeTransitionDueToInternalEvent(guiTriggerEvent);
					}
					else
					{
						ExecuteUserInterfaceEvent(guiTriggerEvent);
					}
				}
				catch (Exception ex)
				{
					_log.Error(ex, "");
				}
			}
		}

		private void ExecuteUserInterfaceEvent(GuiTriggerEvent uiEvent)
		{
			switch (uiEvent)
			{
				case SetChargingModeUiEvent setChargingModeUiEvent:
					SetChargingMode(setChargingModeUiEvent);
					break;
				case SetDepartureTimeUiEvent setDepartureTimeUiEvent:
					SetDepartureTime(setDepartureTimeUiEvent);
					break;
				case StopChargingUiEvent stopChargingUiEvent:
					StopCharging(stopChargingUiEvent);
					break;
				// An event whose type matches none of the cases above is picked by its trigger; a
				// plain GuiTriggerEvent with any other trigger reaches the default branch.
				case GuiTriggerEvent authEvent when authEvent.GuiTrigger == GuiTrigger.AuthenticationCancelled:
					_internalQueue.Enqueue(new AuthenticationCancelledInternalEvent());
					break;
				// After the starting connector status the Duo shows its main status screen again.
				case GuiTriggerEvent nextEvent when nextEvent.GuiTrigger == GuiTrigger.Next:
					_guiCommunicator.SendStateChange(ChargerState.Online, UiLevel.ChargePoint, nextEvent.Data);
					break;
				case UserClosedPaymentUiEvent _:
					PaymentServiceProvider.GetService().UserClosedPaymentUi();
					break;
				case ResetUiEvent resetUiEvent:
					// Settings are reset before the stopping event is queued, so the reboot that
					// follows already starts from factory settings.
					if (resetUiEvent.FactoryReset)
					{
						ChargePointSettingsProvider.ResetToFactorySettings();
					}

					var reason = resetUiEvent.FactoryReset
						? ChargePointStopReason.FactoryReset
						: ChargePointStopReason.Reboot;
					_internalQueue.Enqueue(new ChargePointStoppingInternalEvent(reason));
					break;

				default:
					_log.Warn("No action is associated with UI event " + uiEvent.GetType().Name);
					break;
			}
		}

		private void SetChargingMode(SetChargingModeUiEvent evt)
		{
			_log.Debug("SetChargingMode evseId: {0}, mode: {1}, callerScreenName: {2}", evt.EvseId, evt.ChargingMode, evt.CallerScreen);

			_internalQueue.Enqueue(new ChargingModeChangedInternalEvent(evt.EvseId, null, evt.ChargingMode));
		}

		private void SetDepartureTime(SetDepartureTimeUiEvent evt)
		{
			var set = ChargePointSettingsProvider.Settings;

			// Example: local time 22:30 and a chosen 07:00 gives today 07:00, which is earlier, so
			// tomorrow 07:00 is used and the charge lasts 8.5 hours. Choosing exactly the current
			// time stays today and gives zero hours.
			var tz = TimeZoneInfo.FindSystemTimeZoneById(set.Time.TimeZoneRegion);
			var localTimeNow = TimeZoneInfo.ConvertTime(DateTime.UtcNow, tz);
			var localDepartureTime = localTimeNow.Date.Add(evt.LocalTimeOfDay);
			if (localDepartureTime < localTimeNow)
			{
				localDepartureTime = localDepartureTime.AddDays(1);
			}

			var utcDepartureTime = TimeZoneInfo.ConvertTimeToUtc(localDepartureTime, tz);
			var chargingLength = localDepartureTime - localTimeNow;
			_log.Debug("SetDepartureTime to " + evt.LocalTimeOfDay);
			// The departure time is sent in UTC, converted with the configured time zone so
			// daylight saving shifts are honoured.
			_internalQueue.Enqueue(new DepartureTimeChangedInternalEvent(evt.EvseId, null, utcDepartureTime, evt.IsProposed));
			if (set.Gui.GuiFlavour == GuiFlavour.Education)
			{
				// In the Education flavour a charge under two hours is switched to fast mode and a
				// longer one to normal. Choosing 23:30 at 22:30 gives one hour, so Fast. The mode
				// event is queued only when the EVSE's current mode differs, and First throws if
				// no EVSE has this id; the queue loop then logs the exception.
				var shortCharging = new TimeSpan(2, 0, 0);
				var mode = chargingLength < shortCharging ? ChargingMode.Fast : ChargingMode.Normal;
				if (EventThreadStateSnapshotProvider.Get().Evses.First(y => y.EvseId == evt.EvseId).ChargingData.ChargingMode != mode)
				{
					_internalQueue.Enqueue(new ChargingModeChangedInternalEvent(evt.EvseId, null, mode));
				}
			}
		}

		private void StopCharging(StopChargingUiEvent evt)
		{
			_internalQueue.Enqueue(new StopChargingInternalEvent(evt.EvseId, ChargingSessionStopReason.Local));
			// Closing the authorization level also clears a stop confirmation shown there.
			_guiCommunicator.CloseLevel(UiLevel.UserAuthorization);
		}

		private void MakeTransitionDueToInternalEvent(GuiTriggerEvent guiTriggerEvent)
		{
			if (guiTriggerEvent == null)
			{
				_log.Error("MakeTransitionDueToInternalEvent: guiTriggerEvent was null");
				return;
			}
			
			try
			{
				// A payment-UI close that arrives as an internal event is skipped here; the user's
				// own close reaches the payment service through ExecuteUserInterfaceEvent instead.
				if (guiTriggerEvent.GuiTrigger != GuiTrigger.UserClosedPaymentUi)
				{
					// The focus is moved to the event's EVSE before any workflow is offered the
					// trigger.
					UpdateActiveEvse(guiTriggerEvent.Data);

					// Once the charge point has started, its workflow's state replaces the first
					// screen even when the workflow stays where it started.
					if (ApplyWorkflowTrigger(guiTriggerEvent.GuiTrigger, _workflow.ApplyTrigger) == TransitionResult.Applied
						|| guiTriggerEvent.GuiTrigger == GuiTrigger.ChargePointStarted)
					{
						_guiCommunicator.SendStateChange(_workflow.CurrentState, UiLevel.ChargePoint, guiTriggerEvent.Data);
					}

					// All three workflows are offered the same trigger on their own, so one event
					// can send messages at several UI levels. The authentication workflow's
					// resting state WaitingForAuth closes its level instead of showing a screen.
					if (ApplyWorkflowTrigger(guiTriggerEvent.GuiTrigger, t => _authWorkflow.ApplyTrigger(new GuiTriggerEvent(t, guiTriggerEvent.Data))) == TransitionResult.Applied)
					{
						if (_authWorkflow.CurrentState == ChargerState.WaitingForAuth)
						{
							_guiCommunicator.CloseLevel(UiLevel.UserAuthorization);
						}
						else
						{
							_guiCommunicator.SendStateChange(_authWorkflow.CurrentState, UiLevel.UserAuthorization, guiTriggerEvent.Data);
						}
					}

					// A card accepted while charging asks whether to stop that EVSE's charging; the
					// answer (a stop request or Cancel) closes the question.
					if (guiTriggerEvent.GuiTrigger == GuiTrigger.AuthAcceptedWhileCharging)
					{
						_guiCommunicator.SendStateChange(ChargerState.ChargingStopConfirmation, UiLevel.UserAuthorization, guiTriggerEvent.Data);
					}
					else if (guiTriggerEvent.GuiTrigger == GuiTrigger.BackFromStopCharging)
					{
						_guiCommunicator.CloseLevel(UiLevel.UserAuthorization);
					}

					// The payment workflow is offered only triggers listed in
					// PaymentWorkflowTriggers, renamed to its own names; reaching
					// WaitingForUserToClosePaymentUi closes the payment level.
					if (PaymentWorkflowTriggers.TryGetValue(guiTriggerEvent.GuiTrigger, out var paymentTrigger)
						&& _paymentWorkflow.ApplyTrigger(new GuiTriggerEvent(paymentTrigger, guiTriggerEvent.Data)) == TransitionResult.Applied)
					{
						if (_paymentWorkflow.CurrentState == ChargerState.WaitingForUserToClosePaymentUi)
						{
							_guiCommunicator.CloseLevel(UiLevel.Payment);
						}
						else
						{
							_guiCommunicator.SendStateChange(_paymentWorkflow.CurrentState, UiLevel.Payment, guiTriggerEvent.Data);
						}
					}
				}
			}
			catch (Exception e)
			{
				_log.Error(e, "MakeTransitionDueToInternalEvent(trigger: {0}) failed miserably.", guiTriggerEvent.GuiTrigger);
			}
		}

		private static TransitionResult ApplyWorkflowTrigger(GuiTrigger trigger, Func<GuiTrigger, TransitionResult> applyTrigger)
		{
			// A trigger with no entry in WorkflowTriggers goes to the workflow unchanged.
			if (!WorkflowTriggers.TryGetValue(trigger, out var workflowTriggers))
			{
				return applyTrigger(trigger);
			}

			// Any stops at the first alias the workflow applies. For EVSE_Preparing it tries
			// CablePlugged, then ChargerPlugged, then DetectCable. If none applies, the result is
			// ForbiddenTrigger even when the workflow only ignored some of them.
			return workflowTriggers.Any(t => applyTrigger(t) == TransitionResult.Applied)
				? TransitionResult.Applied
				: TransitionResult.ForbiddenTrigger;
		}

		public void MakeChargePointStartedTransition()
		{
			MakeTransitionDueToInternalEvent(new GuiTriggerEvent
				{GuiTrigger = GuiTrigger.ChargePointStarted});
		}

		public void ShowServiceMenuNotification()
		{
			_guiCommunicator.SendStateChange(ChargerState.ServiceMenu, UiLevel.ChargePoint, null);
		}

		public void Start()
		{
			try
			{
				_guiCommunicator.Connect();
				// SendStateChange only queues the send, so a catch here sees failures from Connect
				// or from building the message; the event thread is started even when they fail.
				_guiCommunicator.SendStateChange(ChargerState.PreInit, UiLevel.ChargePoint, null);
			}
			catch (Exception e)
			{
				_log.Error(e, "Could not display first screen");
			}

			ThreadCreatorProvider.GetThreadCreator().StartBackgroundThread("GuiEventQueue", KeepCheckingEventQueue);
		}

		public void Stop(ChargePointStopReason reason)
		{
			_log.Info("Stopping due to " + reason);
			// After CompleteAdding the communicator's handlers stop adding events, and the queue
			// thread ends once the queued events are handled.
			EventQueue.CompleteAdding();
			// Goodbye and close run in the background, so Stop returns before the app has been
			// told; Close runs only after the goodbye send has finished.
			Task.Run(async () =>
			{
				await _guiCommunicator.SendAppGoodbyeAsync();
				_guiCommunicator.Stop();
			});
		}

		public ChargerState GetChargerState()
		{
			return _workflow.CurrentState;
		}

		private void UpdateActiveEvse(GuiTriggerData triggerData)
		{
			if(triggerData is EvseGuiTriggerData data)
			{
				_focus.EvseId = data.EvseId;
			}
		}
	}
}
