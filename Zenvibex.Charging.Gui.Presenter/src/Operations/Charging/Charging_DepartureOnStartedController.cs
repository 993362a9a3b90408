/*
 * Lets the user adjust the smart-charging departure time for EVSE 1 in hour steps and 30-minute
 * steps, starting from the departure time the charger reports. Four icon labels act as buttons: 11
 * and 21 change the hour, 12 and 22 change the time by half an hour. OK, or five minutes without
 * input, sends the chosen time of day to the charger and continues.
 */
using System;

using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    internal class Charging_DepartureOnStartedController : MinimalScreenController
    {
        /// <summary>
        /// Index into the charger's EVSE data, and the EVSE id sent with the departure event.
        /// </summary>
        private const int EvseId = 1;

        /// <summary>
        /// Kept to tell in OnOk whether the user left the reported time unchanged.
        /// </summary>
        private readonly DateTime _departureLocal;

        private int _hour;
        private int _minute;

        public Charging_DepartureOnStartedController(ScreenControllerParams args)
            : base(args)
        {
            var evseData = CommHandler.GetChargerData().Evses[EvseId];
            var isSmartMode = evseData.ChargingMode == ChargingMode.Smart;

            _departureLocal = evseData.DepartureLocal;
            _hour = _departureLocal.Hour;
            _minute = _departureLocal.Minute;

            // Labels with Ids 11, 12, 21 and 22 are the tap targets mapped below; the time label
            // reads the mutable fields on each render, so each step only needs Render().
            Screen = new ScreenDefinition(isSmartMode ? "g7/smartSession" : "g7/session", null, new[]
            {
                new Label { GetText = c => c.Messages.Charging_Departure },

                new Label { Rect = new Rect(107, 80, 50, 50), Id = 11, Kind =  LabelKind.Icon, Style = FontStyle.Title, GetText = _ => "g7/up" },
                new Label { Rect = new Rect(164, 80, 50, 50), Id = 12, Kind =  LabelKind.Icon, Style = FontStyle.Title, GetText = _ => "g7/up" },

                new Label { Rect = GuiConst.TimeRect, Colour =  GuiConst.TimeTextColour, Style = FontStyle.Data, GetText = _ => $"{_hour:00} : {_minute:00}" },

                new Label { Rect = new Rect(107, 150, 50, 50), Id = 21, Kind =  LabelKind.Icon, Style = FontStyle.Title, GetText = _ => "g7/down" },
                new Label { Rect = new Rect(164, 150, 50, 50), Id = 22, Kind =  LabelKind.Icon, Style = FontStyle.Title, GetText = _ => "g7/down" },
            }, ButtonFlags.Ok | ButtonFlags.Help);

            // On timeout the current selection is confirmed exactly as if OK were pressed.
            TimeoutAction = OnOk;
            Timeout = TimeSpan.FromMinutes(5);

            Map(11, () => { _hour = (_hour + 1) % 24; Render(); });
            // Adding 23 modulo 24 steps back one hour without going negative, so 00 becomes 23.
            Map(21, () => { _hour = (_hour + 23) % 24; Render(); });
            Map(12, () =>
            {
                // Adds 30 minutes and carries into the hour: 23:45 gives hour (23 + 75/60) % 24 =
                // 0 and minute 75 % 60 = 15, so 00:15.
                _hour = (_hour + (_minute + 30) / 60) % 24;
                _minute = (_minute + 30) % 60;
                Render();
            });
            Map(22, () =>
            {
                // Subtracts 30 minutes by taking one hour off and adding 30 minutes with carry:
                // 10:15 gives hour (10 + 23 + 45/60) % 24 = 9 and minute 45, so 09:45, while 10:45
                // gives hour 34 % 24 = 10 and minute 15.
                _hour = (_hour + 23 + (_minute + 30) / 60) % 24;
                _minute = (_minute + 30) % 60;
                Render();
            });

            Map(ButtonFlags.Ok, OnOk);
        }

        private void OnOk()
        {
            // Marks the event as proposed when the user confirmed the charger's own time
            // unchanged.
            var isProposed = _hour == _departureLocal.Hour && _minute == _departureLocal.Minute;
            // Only hour and minute are sent, as a time-of-day offset with no date.
            var departureOffset = new TimeSpan(_hour, _minute, 0);

            CommHandler.Notify(AppId, new SetDepartureTimeUiEvent(EvseId, departureOffset, isProposed));
            SendTrigger(GuiTrigger.Continue);
        }

        protected override HelpScreenData GetHelpScreenData()
        {
            var help = new HelpScreenData();
            help.Labels = new[]
            {
                ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_Departure1),
                ScreenMessagesHelper.CreateHelpLabel(c => c.Messages.Help_Departure2)
            };
            return help;
        }
    }
}
