/*
 * Shows a waiting screen with a countdown while a charge started on a satellite charger is
 * awaited. The back-from-popup button appears only after the countdown expires. Activate starts a
 * stopwatch, ticks once at once and then every second on a recurring timer. Each tick either
 * refreshes the countdown label or, once elapsed time reaches the configured preauthorization
 * timeout, stops the timer, blanks the label and swaps in the back button.
 */
using System;
using System.Diagnostics;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Duo
{
    class Payment_WaitingForChargingStartedOnSatellite : MinimalScreenController
    {
        /// <summary>
        /// _timeout is the fixed limit compared with real elapsed time. _displayTime is the
        /// separate value shown, lowered by one second on each tick.
        /// </summary>
        TimeSpan _timeout;
        private TimeSpan _displayTime;
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly ScreenControllerTimer _countdownTimer;
        private Stopwatch _stopwatch = new Stopwatch();
        private TimeSpan OneSecond = TimeSpan.FromSeconds(1);

        public Payment_WaitingForChargingStartedOnSatellite(ScreenControllerParams args) : base(args)
        {
            // Both values start from the configured PreauthorizationWithoutTransactionTimeout.
            _displayTime = _timeout = GuiSettingsProvider.Settings.Payment.CreditCard.PreauthorizationWithoutTransactionTimeout;
            _countdownTimer = CreateTimer();

            Screen = new ScreenDefinition(
                "g6p/plain",
                "g6p/connectorWaitingRemote",
                new[]
                {
                    new Label()
                    {
                        Rect = new Rect(20, 20, 760, 40),
                        GetText = c => c.Messages.Duo_PaymentRemoteStartTitle,
                        Style = FontStyle.Title,
                    },
                    new Label()
                    {
                        Rect = new Rect(25, 320, 750, 50),
                        GetText = c => c.Messages.Duo_PaymentWaitingForRemoteStart,
                        Style = FontStyle.Plain,
                    },
                    new Label()
                    {
                        Rect = new Rect(25, 380, 750, 50),
                        GetText = c => "",
                        Style = FontStyle.Plain,
                    },
                }, ButtonFlags.None);
        }

        public override void Activate()
        {
            base.Activate();
            _stopwatch.Start();
            // The immediate tick already subtracts a second. With a 5-minute timeout, the first
            // display therefore reads 4 minutes 59 seconds.
            OnTimerTick();
            _countdownTimer.Set(TimeSpan.FromSeconds(1), OnTimerTick, recurring: true);
        }

        void OnTimerTick()
        {
            try
            {
                // Expiry is decided by the stopwatch's real elapsed time, not by the displayed
                // value, which only counts ticks.
                if (_timeout > _stopwatch.Elapsed)
                {
                    _displayTime = _displayTime.Subtract(OneSecond);
                    // Index 2 is the third label, built with empty text. The lambda captures the
                    // field, so it formats the current minutes and seconds of _displayTime at
                    // render time.
                    Screen.Labels[2].GetText = c => string.Format(c.Messages.Duo_PaymentWaitingForRemoteStartCountdown, _displayTime.Minutes, _displayTime.Seconds);
                }
                else
                {
                    _countdownTimer.Stop();
                    Screen.Labels[2].GetText = c => "";
                    // The screen was built with ButtonFlags.None, so this is the first point where
                    // the user can leave it.
                    Screen.Buttons = ButtonFlags.BackFromPopup;
                }
                Render();
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so a failing tick does not propagate out of
                // the timer callback.
                _log.Error(e, "");
            }
        }

        protected override void BackFromPopup()
        {
            CommHandler.Notify<UserClosedPaymentUiEvent>(AppId, new UserClosedPaymentUiEvent());
            base.BackFromPopup();
        }
    }
}
