/*
 * Asks the driver to connect the vehicle and, while active, polls charger data once a second. It
 * moves to Payment_SatelliteInstructions as soon as a cable is reported in the charger.
 * BackFromPopup returns to Login_PossibilitiesController.
 */
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using System;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Login
{
    internal class Payment_ConnectVehicle : MinimalScreenController
    {
        private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(1);
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly ScreenControllerTimer _statusTimer;

        public Payment_ConnectVehicle(ScreenControllerParams args) : base(args)
        {
            // Created here but only started in Activate.
            _statusTimer = CreateTimer();

            Screen = new ScreenDefinition("g7/plain", "g7/connectVehicle", new []
            {
                new Label
                {
                    Rect = new Rect( 20, 120, 280, 40),
                    GetText = c => c.Messages.Login_PaymentConnectVehicle,
                    Style = FontStyle.Title
                }
            }, ButtonFlags.BackFromPopup);
        }

        protected override void BackFromPopup()
        {
            TransitionTo("Login_PossibilitiesController", UiLevel.ScreenSaverCycle);
        }

        public override void Activate()
        {
            base.Activate();
            // Checks at once, so an already-plugged cable moves on without waiting for the first
            // tick.
            OnStatusUpdate();
            _statusTimer.Set(StatusUpdateInterval, OnStatusUpdate, recurring: true);
        }

        private void OnStatusUpdate()
        {
            try
            {
                // Reads only the EVSE at index 1. An exception from the call or the lookup is
                // logged, and polling continues on the next tick.
                var cableInCharger = CommHandler.GetChargerData().Evses[1].IsCableInCharger;
                if (cableInCharger)
                {
                    TransitionTo("Payment_SatelliteInstructions", UiLevel.ScreenSaverCycle);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }
    }
}
