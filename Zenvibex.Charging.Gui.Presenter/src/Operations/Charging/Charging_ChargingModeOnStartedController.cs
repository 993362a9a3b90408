/*
 * Shows the charging mode set for EVSE 1 once a session has started, and lets the user switch
 * between smart and fast mode. The constructor reads that EVSE's data, builds the screen, and maps
 * both OK and the timeout to Accept, which sends the internal Stage2_Continue trigger. Toggle
 * flips the mode in the held EvseData, sends it with SetChargingModeUiEvent and rebuilds the
 * screen. In smart mode the departure time label is also mapped, and tapping it sends the trigger
 * for setting the departure time.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
	class Charging_ChargingModeOnStartedController : MinimalScreenController
	{
		private const int ToggleButtonId = 1;
		private const int DepartureTimeButtonId = 2;

		private const int EvseId = 1;

		private readonly EvseData _data;

		public Charging_ChargingModeOnStartedController(ScreenControllerParams args)
			: base(args)
		{
			var chargerData = this.CommHandler.GetChargerData();
			// The mode read from this entry decides which of the two layouts DisplayData shows
			// first.
			_data = chargerData.Evses[EvseId];

			DisplayData();

			Map(ButtonFlags.Ok, Accept);
			Map(ToggleButtonId, Toggle);

			Timeout = GuiSettingsProvider.Settings.Gui.ChargingModeTimeout;
			// If the screen is left alone until ChargingModeTimeout runs out, it continues just as
			// if OK had been pressed.
			TimeoutAction = Accept;
		}

		private void Accept()
		{
			this.CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.Stage2_Continue) { IsInternal = true });
		}

		private void DisplayData()
		{
			// The label lambdas capture isSmart, so each build fixes the texts to the mode at that
			// moment. That is why Toggle has to call DisplayData again before a change can appear.
			var isSmart = _data.ChargingMode == ChargingMode.Smart;
			Screen = new ScreenDefinition(
				isSmart ? "g7/smartSession" : "g7/session",
				null,
				new List<Label>()
				{
					new Label()
					{
						GetText = c => isSmart ? c.Messages.BeCh_ChargingModeSmartTitle : c.Messages.BeCh_ChargingModeFastTitle,
						Style = FontStyle.Title,
					},
					new Label()
					{
						Rect = GuiConst.SmartRect,
						GetText = c => isSmart ? c.Messages.BeCh_ChargingModeSmartText : c.Messages.BeCh_ChargingModeFastText,
					},
					new Label()
					{
						Rect = GuiConst.DataRect,
						GetText = c => isSmart ? string.Format(c.Messages.BeCh_ChargingModeSmartTime, _data.DepartureLocal.Hour, _data.DepartureLocal.Minute) : "",
						Style = FontStyle.Data,
						Colour = GuiConst.TimeTextColour,
						Id = DepartureTimeButtonId,
					},
					new Label()
					{
						Rect = GuiConst.ButtonRect,
						GetText = c => isSmart ? c.Messages.BeCh_ChargingModeSmartButton: c.Messages.BeCh_ChargingModeFastButton,
						Style = FontStyle.Title,
						Flags = isSmart ? LabelFlags.GreyButton : LabelFlags.WhiteButton,
						Colour = isSmart ? GuiConst.FastButtonTextColour : GuiConst.SmartButtonTextColour,
						Id = ToggleButtonId
					},
				}, ButtonFlags.Ok);
			// Only smart mode gets the clock icon and the departure mapping. In fast mode the time
			// label's text is an empty string.
			if (isSmart)
			{
				Screen.Labels.Add(new Label()
				{
					Rect = new Rect(65, 87, 40, 40),
					GetText = _ => "g7/time",
					Kind = LabelKind.Icon,
				});
				Map(DepartureTimeButtonId, SetDeparture);
			}
			Render();
		}

		private void SetDeparture()
		{
			this.CommHandler.Notify(AppId, new GuiTriggerEvent(GuiTrigger.Stage2_SetDeparture) { IsInternal = true });
		}

		private void Toggle()
		{
			// Any mode other than Smart becomes Smart, and Smart becomes Fast.
			_data.ChargingMode = _data.ChargingMode == ChargingMode.Smart ? ChargingMode.Fast : ChargingMode.Smart;
			// The new mode is sent before the screen is rebuilt, and the event carries the literal
			// 1 as its first argument.
			this.CommHandler.Notify(AppId, new SetChargingModeUiEvent(1, _data.ChargingMode, ""));
			DisplayData();
		}
	}
}
