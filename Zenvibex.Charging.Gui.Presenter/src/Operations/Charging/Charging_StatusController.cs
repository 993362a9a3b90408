/*
 * Drives a carousel of charging-session slides for EVSE 1 and polls the charger data once a
 * second. Each poll compares the EVSE state, charging mode and connector fault with the values
 * seen at the last build. On any change, the slide list is cleared and rebuilt from the configured
 * public or private slide names; otherwise only the data labels of the existing slides get new
 * text. The screen is rendered after either path. Buttons send fast-mode or smart-mode requests to
 * the charger, or move to the departure-time editor.
 */
using System;
using System.Collections.Generic;

using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.Operations.Misc;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    internal class Charging_StatusController : CarouselScreenController
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Period of the status poll that refreshes slide values or rebuilds the slides.
        /// </summary>
        private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Handed to the carousel base as the delay between slides.
        /// </summary>
        private static readonly TimeSpan SlideDelay = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Every read of charger data and every mode request here targets EVSE entry 1.
        /// </summary>
        private const int EvseId = 1;

        /// <summary>
        /// Label Ids used as buttons: 1 on the power-management slide; 2 on the departure slide and
        /// on the super slide's time label and icon.
        /// </summary>
        private const int SmartModeButtonId = 1;
        private const int ChangeDepartureTimeButtonId = 2;

        private readonly ScreenControllerTimer _statusTimer;

        /// <summary>
        /// Each field holds the most recently built slide of its kind so UpdateSlides can swap its
        /// label text; null until that kind is first built.
        /// </summary>
        private ScreenDefinition _powerScreen;
        private ScreenDefinition _energyScreen;
        private ScreenDefinition _rangeScreen;
        private ScreenDefinition _sessionTimeScreen;
        private ScreenDefinition _departureTimeScreen;
        private ScreenDefinition _superScreen;
        private ScreenDefinition _powerManagementScreen;
        private ScreenDefinition _pausedByEvScreen;
        private ScreenDefinition _pausedByEvseScreen;
        private ScreenDefinition _errorScreen;

        /// <summary>
        /// Values from the last build that decide whether the next poll must rebuild; the first
        /// poll always builds because _areSlidesBuilt starts false, whatever these start as.
        /// </summary>
        private EvseState _lastEvseState;
        private ChargingMode _lastChargingMode = ChargingMode.Fast;
        private ConnectorFault _lastConnectorFault;

        private bool _areSlidesBuilt = false;
        /// <summary>
        /// When true, building the smart-mode departure slide also makes it the current slide.
        /// </summary>
        protected virtual bool StartInDepartureSlide => false;

        /// <summary>
        /// The carousel starts with an empty slide list; slides are first added by the status
        /// update in Activate.
        /// </summary>
        public Charging_StatusController(ScreenControllerParams args)
            : base(args, new List<ScreenDefinition>(), SlideDelay)
        {
            _statusTimer = CreateTimer();

            TimeoutAction = OpenScreenSaver;
        }

        public override void Activate()
        {
            base.Activate();

            // make an inital update then set a timer
            OnStatusUpdate();
            _statusTimer.Set(StatusUpdateInterval, OnStatusUpdate, true, false);
        }

        /// <summary>
        /// Any exception from reading charger data or building slides is logged and swallowed, so a
        /// failed poll only skips that update and render.
        /// </summary>
        private void OnStatusUpdate()
        {
            try
            {
                // Charger data is read outside the lock; only the slide list work is done while
                // holding ScreensLock.
                var evseData = CommHandler.GetChargerData().Evses[EvseId];

                lock (ScreensLock)
                {
                    // Example: while charging in Fast mode with no fault, every tick takes this
                    // branch and only rewrites label text; a switch to Smart fails the mode test
                    // and rebuilds all slides with the smart background and a Fast button.
                    if ((evseData.EvseState == _lastEvseState) &&
                        (evseData.ChargingMode == _lastChargingMode) &&
                        (evseData.ConnectorFault == _lastConnectorFault) &&
                        _areSlidesBuilt)
                    {
                        UpdateSlides(evseData);
                    }
                    else
                    {
                        // Cleared first because BuildSlides only appends; UpdateSlides then
                        // replaces the zero placeholders the builders set with this poll's values.
                        Screens.Clear();
                        BuildSlides(evseData);
                        UpdateSlides(evseData);

                        // Recorded only after a build that did not throw, so a build that fails
                        // after a state change is tried again on the next tick.
                        _lastEvseState = evseData.EvseState;
                        _lastChargingMode = evseData.ChargingMode;
                        _lastConnectorFault = evseData.ConnectorFault;

                        _areSlidesBuilt = true;
                    }
                }

                // Rendered outside the lock on both paths, so slide values shown change every
                // poll.
                Render();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        /// <summary>
        /// Appends slides in a fixed order: the error slide on any connector fault, then one paused
        /// slide, then the configured slides in configured order; unknown names are skipped.
        /// </summary>
        private void BuildSlides(EvseData evseData)
        {
            GuiSettings guiSettings = GuiSettingsProvider.Settings.Gui;
            // The GUI flavour picks the slide list: the public list for Public, the private list
            // for anything else.
            string[] slideNames = guiSettings.GuiFlavour == GuiFlavour.Public ? guiSettings.ChargingStatus.PublicSlides : guiSettings.ChargingStatus.PrivateSlides;

            // if in fault, error does not depend on the state of the selected sliders
            if (evseData.ConnectorFault != ConnectorFault.NoFault)
            {
                AddChargingStatusErrorSlide(evseData);
            }

            // "Busy" does not depend on the selected slides
            switch (evseData.EvseState)
            {
                // A paused fault shows the same slide as a pause by the vehicle.
                case EvseState.PausedByEv:
                case EvseState.PausedFault:
                    AddChargingStatusPausedByEvSlide(evseData);
                    break;
                case EvseState.PausedByEvse:
                    AddChargingStatusPausedByEvseSlide(evseData);
                    break;
            }

            foreach (var slideName in slideNames)
            {
                switch (slideName)
                {
                    case "ChargingPower":
                        AddChargingStatusPowerSlide(evseData);
                        break;
                    case "ConsumedEnergy":
                        AddChargingEnergyConsumedSlide(evseData);
                        break;
                    case "ChargedRange":
                        AddChargingChargedRangeSlide(evseData);
                        break;
                    case "SessionTime":
                        AddChargingSessionTimeSlide(evseData);
                        break;
                    case "Super":
                        AddChargingSuperSlide(evseData);
                        break;
                    case "ChargingMode":
                        // In Fast mode this slot shows the power-management slide, whose button
                        // asks for smart mode, instead of the departure slide.
                        if (evseData.ChargingMode != ChargingMode.Smart)
                        {
                            AddChargingStatusPowerManagementSlide(evseData);
                            break;
                        }

                        // changing departure is only available in smart mode
                        AddChargingStatusDepartureTimeSlide(evseData);
                        if (StartInDepartureSlide)
                        {
                            // The departure slide was just appended, so it is the last entry.
                            ScreenIndex = Screens.Count - 1;
                        }

                        break;
                    default:
                        break;
                }
            }

            // Ensures at least one slide, for example when the chosen list is empty or holds only
            // unknown names and there is no fault or pause.
            if (Screens.Count == 0)
            {
                AddChargingStatusPowerSlide(evseData);
            }

            _areSlidesBuilt = true;

            // Both frame buttons are mapped, although each slide shows only the one that switches
            // to the other mode.
            Map(ButtonFlags.Fast, SetFastMode);
            Map(ButtonFlags.Smart, SetSmartMode);

            Map(SmartModeButtonId, SetSmartMode);
            // Tapping any label with Id 2 opens the editor variant that goes to the screen saver
            // on timeout, at this controller's Level.
            MapToTransition(ChangeDepartureTimeButtonId, nameof(Charging_DepartureOnStatusScreenController), Level, null);
        }

        /// <summary>
        /// Replaces text getters with closures over this poll's evseData, so the shown values stay
        /// fixed until the next poll; culture formatting happens when the label is rendered.
        /// </summary>
        private void UpdateSlides(EvseData evseData)
        {
            // does not need to update the state
            // do not care about paused states
            if (_powerScreen != null)
            {
                // Label 0 of the power, energy, range, session-time and departure slides is the
                // large data label.
                _powerScreen.Labels[0].GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_PowerNumber, evseData.Power);
            }

            if (_energyScreen != null)
            {
                _energyScreen.Labels[0].GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_EnergyNumber, evseData.Energy);
            }

            if (_rangeScreen != null)
            {
                _rangeScreen.Labels[0].GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_RangeNumber, evseData.Range);
            }

            if (_sessionTimeScreen != null)
            {
                // Duration is taken once per poll against UtcNow; whole days are folded into
                // hours, so 1 day 2 h 5 min 9 s shows hours 26, minutes 5, seconds 9.
                TimeSpan duration = (DateTime.UtcNow - evseData.StartTime);
                _sessionTimeScreen.Labels[0].GetText = c => string.Format(c.Messages.Charging_Status_SessionTimeNumber, duration.Days * 24 + duration.Hours, duration.Minutes, duration.Seconds);
            }

            if (_departureTimeScreen != null)
            {
                // The local departure hour and minute are shown, matching what the departure
                // editor starts from.
                _departureTimeScreen.Labels[0].GetText = c => string.Format(c.Messages.Charging_Status_DepartureTimeNumber, evseData.DepartureLocal.Hour, evseData.DepartureLocal.Minute);
            }

            if (_superScreen != null)
            {
                // Label 2 is the range line and label 3 the time label, which stays blank in Fast
                // mode and in Smart mode shows the departure time and carries the departure button
                // Id.
                _superScreen.Labels[2].GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_SuperRange, evseData.Range);
                _superScreen.Labels[3].GetText = c => evseData.ChargingMode == ChargingMode.Fast ? "" : string.Format(c.Messages.Charging_Status_SuperTime, evseData.DepartureLocal.Hour, evseData.DepartureLocal.Minute);
            }
        }

        private void AddChargingStatusPowerSlide(EvseData evseData)
        {
            // Every non-error slide follows the same rule: in Smart mode it uses the smart
            // background and offers Fast; in any other mode it uses the plain background and
            // offers Smart.
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            _powerScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_PowerNumber, 0), Rect = GuiConst.DataRect, Style = FontStyle.Data },
                new Label { GetText = c => c.Messages.Charging_Status_Power,  Style = FontStyle.Title }
            },
            commonStatusFlags
         );
            // The data label starts at zero, but UpdateSlides fills in the real power during the
            // same poll before rendering.
            Screens.Add(_powerScreen);
        }

        private void AddChargingEnergyConsumedSlide(EvseData evseData)
        {
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            _energyScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_EnergyNumber, 0), Rect = GuiConst.DataRect, Style = FontStyle.Data },
                new Label { GetText = c => c.Messages.Charging_Status_Energy,  Style = FontStyle.Title }
            },
            commonStatusFlags
         );
            Screens.Add(_energyScreen);
        }

        private void AddChargingChargedRangeSlide(EvseData evseData)
        {
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            _rangeScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_RangeNumber, 0), Rect = GuiConst.DataRect, Style = FontStyle.Data },
                new Label { GetText = c => c.Messages.Charging_Status_Range,  Style = FontStyle.Title }
            },
            commonStatusFlags
         );
            Screens.Add(_rangeScreen);
        }

        private void AddChargingSessionTimeSlide(EvseData evseData)
        {
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            // Session time starts as 0, 0, 0 hours, minutes and seconds until UpdateSlides
            // computes the elapsed time.
            _sessionTimeScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => string.Format(c.Messages.Charging_Status_SessionTimeNumber, 0, 0, 0), Rect = GuiConst.DataRect, Style = FontStyle.Data },
                new Label { GetText = c => c.Messages.Charging_Status_Time,  Style = FontStyle.Title }
            },
            commonStatusFlags
         );
            Screens.Add(_sessionTimeScreen);
        }

        private void AddChargingSuperSlide(EvseData evseData)
        {
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            // A list rather than an array so the smart-mode time icon can be appended below.
            _superScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new List<Label>
            {
                new Label { GetText = c => evseData.ChargingMode == ChargingMode.Fast ? c.Messages.Charging_Status_SuperFastTitle : c.Messages.Charging_Status_SuperSmartTitle,  Style = FontStyle.Title },
                new Label { GetText = c => evseData.ChargingMode == ChargingMode.Fast ? c.Messages.Charging_Status_SuperFastText :  c.Messages.Charging_Status_SuperSmartText,  },
                new Label { GetText = c => string.Format(c.Format.NumberFormat, c.Messages.Charging_Status_SuperRange, 0), Style = FontStyle.Toggle },
                new Label { Rect = GuiConst.TimeRect, Style = FontStyle.Data, Colour = GuiConst.TimeTextColour, GetText = _ => "", Id = evseData.ChargingMode == ChargingMode.Smart ? ChangeDepartureTimeButtonId : 0 }
            },
            commonStatusFlags
         );

            // The clock icon shares Id 2 with the time label, so either one opens the departure
            // editor.
            if (evseData.ChargingMode == ChargingMode.Smart)
            {
                _superScreen.Labels.Add(new Label { Rect = new Rect(65, 119, 40, 40), Kind = LabelKind.Icon, GetText = _ => "g7/time", Id = ChangeDepartureTimeButtonId });
            }

            Screens.Add(_superScreen);
        }

        private void AddChargingStatusPowerManagementSlide(EvseData evseData)
        {
            // This slide is built only when the mode is not Smart, so in practice it gets the
            // plain background and the Smart frame button.
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            _powerManagementScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => c.Messages.Charging_Status_PowerManagementTitle, Style = FontStyle.Title },
                new Label { GetText = c => c.Messages.Charging_Status_PowerManagementText },
                new Label { GetText = c => c.Messages.Charging_Status_PowerManagementButton, Rect = GuiConst.ButtonRect, Flags = LabelFlags.SmartButton, Style = FontStyle.Title, Colour = GuiConst.SmartButtonTextColour, Id = SmartModeButtonId }
            },
            commonStatusFlags
         );
            Screens.Add(_powerManagementScreen);
        }

        private void AddChargingStatusDepartureTimeSlide(EvseData evseData)
        {
            // This slide is built only in Smart mode, so it gets the smart background and the Fast
            // frame button.
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;
            _departureTimeScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
             {
                new Label { GetText = c => string.Format(c.Messages.Charging_Status_DepartureTimeNumber, 0, 0) ,  Rect = new Rect(42, 95, 235, 125), Style = FontStyle.Data },
                new Label { GetText = c => c.Messages.Charging_Status_DepartureText, Rect = new Rect(42, 35, 235, 160), Style = FontStyle.Title },
                new Label { GetText = c => c.Messages.Charging_Status_DepartureButton, Rect = new Rect(42, 149, 235, 40), Flags = LabelFlags.BlankButton, Style = FontStyle.Title, Colour = Colour.Black, Id = ChangeDepartureTimeButtonId }
             },
             commonStatusFlags
          );

            Screens.Add(_departureTimeScreen);
        }

        private void AddChargingStatusPausedByEvSlide(EvseData evseData)
        {
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            _pausedByEvScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => c.Messages.Charging_Status_PausedByEVTitle, Style = FontStyle.Title },
                new Label { GetText = c=> c.Messages.Charging_Status_PausedByEVText }
             },
             commonStatusFlags
          );

            Screens.Add(_pausedByEvScreen);
        }

        private void AddChargingStatusPausedByEvseSlide(EvseData evseData)
        {
            var commonStatusFlags = evseData.ChargingMode == ChargingMode.Smart ? ButtonFlags.Fast : ButtonFlags.Smart;

            // Shown in place of the configured slides' first position when the EVSE state is
            // PausedByEvse.
            _pausedByEvseScreen = new ScreenDefinition(evseData.ChargingMode == ChargingMode.Smart ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => c.Messages.Charging_Status_PausedByEVSETitle, Style = FontStyle.Title },
                new Label { GetText = c=> c.Messages.Charging_Status_PausedByEVSEText }
             },
             commonStatusFlags
          );

            Screens.Add(_pausedByEvseScreen);
        }

        private void AddChargingStatusErrorSlide(EvseData evseData)
        {
            // The error slide has its own background and no frame buttons; its button label has no
            // Id, so no action is mapped to it here.
            _errorScreen = new ScreenDefinition("g7/error", null, new[]
            {
                new Label { GetText = c => c.Messages.Charging_Status_ErrorTitle, Style = FontStyle.Title },
                new Label { Rect = GuiConst.ErrorSlideDetailsRect, GetText = c => InFaultController.GetConnectorFaultText(c, evseData.ConnectorFault) },
                new Label { Rect = GuiConst.ButtonRect, GetText = c => c.Messages.Charging_Status_ErrorButton, Flags = LabelFlags.BlankButton, Style = FontStyle.Title, Colour = Colour.Black }
            }, ButtonFlags.None
         );
            Screens.Add(_errorScreen);
        }

        /// <summary>
        /// Only sends the request; the slides change once a later poll sees the new charging mode.
        /// </summary>
        private void SetFastMode()
        {
            CommHandler.Notify(AppId, new SetChargingModeUiEvent(EvseId, ChargingMode.Fast, "Charging_Status"));
        }

        private void SetSmartMode()
        {
            CommHandler.Notify(AppId, new SetChargingModeUiEvent(EvseId, ChargingMode.Smart, "Charging_Status"));
        }
    }
}
