/*
 * Charging status screen controller whose only change from Charging_StatusController is that
 * StartInDepartureSlide returns true; the constructor passes its arguments straight to the base
 * class.
 */
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    internal class Charging_Status_DepartureSlideController : Charging_StatusController
    {
        protected override bool StartInDepartureSlide
        {
            get { return true; }
        }

        public Charging_Status_DepartureSlideController(ScreenControllerParams args)
            : base(args)
        { }
    }
}
