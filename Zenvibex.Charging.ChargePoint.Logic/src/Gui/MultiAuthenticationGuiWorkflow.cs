/*
 * Tracks the authentication screen for charge points with several authentication methods, as a
 * flat map from trigger to target state with no dependence on the current state. It starts in
 * WaitingForAuth. Each RFID outcome returns it there, which GuiController answers by closing the
 * authorization level. A trigger leading to the state already held is Ignored, one not in the map
 * is ForbiddenTrigger, and only a real change reports Applied.
 */
using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
	internal class MultiAuthenticationGuiWorkflow : IAuthenticationGuiWorkflow
	{
		private readonly Dictionary<GuiTrigger, ChargerState> _triggerToState = new Dictionary<GuiTrigger, ChargerState>
		{
			{GuiTrigger.RfidAuthenticationSuccessful, ChargerState.WaitingForAuth},
			{GuiTrigger.RfidAuthenticationFailed, ChargerState.WaitingForAuth},
			{GuiTrigger.RfidAuthorizationInProgress, ChargerState.WaitingForAuth},
			{GuiTrigger.StartAuthorizationSucceeded, ChargerState.WaitingForRfidScan},
			{GuiTrigger.StartWebAuthenticationSucceeded, ChargerState.WaitingForRemoteAuthentication},
			{GuiTrigger.StartContractProvisioningSucceeded, ChargerState.WaitingForPluginChargingContractGeneration},
			{GuiTrigger.SmartChargingPluginAuthenticationStarted, ChargerState.WaitingForSmartChargingPluginAuthentication}
		};

		public MultiAuthenticationGuiWorkflow()
		{
			CurrentState = ChargerState.WaitingForAuth;
		}

		public ChargerState CurrentState { get; private set; }

		public TransitionResult ApplyTrigger(GuiTriggerEvent triggerEvent)
		{
			if (triggerEvent.GuiTrigger == GuiTrigger.UiSelectionChanged)
			{
				// UiSelectionChanged is Ignored rather than ForbiddenTrigger, although it has no
				// entry in the map.
				return TransitionResult.Ignored;
			}

			if (!_triggerToState.TryGetValue(triggerEvent.GuiTrigger, out var nextState))
			{
				return TransitionResult.ForbiddenTrigger;
			}

			// Reporting Ignored for a repeat keeps GuiController from sending the same screen
			// again.
			if (CurrentState == nextState)
			{
				return TransitionResult.Ignored;
			}

			CurrentState = nextState;
			return TransitionResult.Applied;
		}
	}
}
