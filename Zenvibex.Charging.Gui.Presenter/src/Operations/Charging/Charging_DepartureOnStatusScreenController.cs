/*
 * Departure-time editor opened from the status carousel; it clears the five-minute timeout and
 * sets the timeout action to the screen saver.
 */
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    internal class Charging_DepartureOnStatusScreenController : Charging_DepartureOnStartedController
    {
        public Charging_DepartureOnStatusScreenController(ScreenControllerParams args)
            : base(args)
        {
            TimeoutAction = OpenScreenSaver;
            Timeout = null;
        }
    }
}
