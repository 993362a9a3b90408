/*
 * Tracks the payment screen flow with a plain switch from trigger to target state, starting at
 * ConnectingServer. Nearly every trigger leads to a fixed state whatever the current one is, and
 * StopRequested alone depends on where the flow stands. ApplyTrigger both decides and stores the
 * new state, logging only real changes.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    internal class PaymentGuiWorkflow
    {
        private static ILogger _log = LoggerFactory.CreateLogger();

        public ChargerState CurrentState { get; private set; } = ChargerState.ConnectingServer;
        
        public PaymentGuiWorkflow()
        {
        }

        /// <summary>
        ///     Applies the trigger.
        /// </summary>
        /// <param name="evt">The trigger event.</param>
        /// <returns>Applied if the next state was applied, Ignored if it is the current state, ForbiddenTrigger otherwise.</returns>
        public TransitionResult ApplyTrigger(GuiTriggerEvent evt)
        {
            // StopRequested is refused while in Preparation or ConnectingServer and otherwise
            // leads to ChargingStopped; any trigger absent from the switch also yields null.
            ChargerState? next = evt.GuiTrigger switch
            {
                GuiTrigger.StartSessionConfirmed => ChargerState.ConnectingServer,
                GuiTrigger.PaymentApiSessionCreated => ChargerState.WaitStartPreparationNotification,
                GuiTrigger.PaymentRequested => ChargerState.WaitingForPayment,
                GuiTrigger.PaymentConfirmed => ChargerState.PaymentAccepted,
                GuiTrigger.ChargingEnded => ChargerState.ChargingStopped,
                GuiTrigger.PreparationStarted => ChargerState.Preparation,
                GuiTrigger.StopRequested =>
                    CurrentState != ChargerState.Preparation && CurrentState != ChargerState.ConnectingServer
                        ? ChargerState.ChargingStopped
                        : null,
                GuiTrigger.SessionCompleted => ChargerState.SessionEnded,
                GuiTrigger.ApplicationError => ChargerState.SessionEnded,
                GuiTrigger.ChargingStarted => ChargerState.ChargingInProgress,
                GuiTrigger.FinishingStarted => ChargerState.ChargingFinishing,
                GuiTrigger.UserClosedPaymentUi => ChargerState.WaitingForUserToClosePaymentUi,
                _ => null
            };

            if (next is null)
            {
                return TransitionResult.ForbiddenTrigger;
            }
            // Example: a second PaymentConfirmed while already in PaymentAccepted returns Ignored
            // and writes no log line; because the flow starts in ConnectingServer, an initial
            // StartSessionConfirmed is likewise Ignored.
            if (CurrentState == next)
            {
                return TransitionResult.Ignored;
            }

            _log.Info($"{CurrentState} --[{evt.GuiTrigger}]--> {next.Value}");
            CurrentState = next.Value;

            return TransitionResult.Applied;
        }
    }
}
