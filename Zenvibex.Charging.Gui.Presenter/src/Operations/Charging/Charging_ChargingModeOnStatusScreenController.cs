/*
 * Charging status carousel that jumps to the departure-time slide whenever its slides are built in
 * smart mode with the charging-mode slide configured.
 */
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    internal class Charging_ChargingModeOnStatusScreenController : Charging_StatusController
    {
        public Charging_ChargingModeOnStatusScreenController(ScreenControllerParams args)
            : base(args) { }

        protected override bool StartInDepartureSlide => true;
    }
}
