/*
 * Reuses the plugged-in carousel, adding an Ok button to every slide and making the carousel
 * finish. Because the base timer calls the virtual Next, automatic turning ends on the last slide
 * by moving to the thank-you screen.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Operations.Charging
{
    class Finished_UnpluggedController : Finished_PluggedController
    {
        public Finished_UnpluggedController(ScreenControllerParams args) : base(args)
        {
            // The base constructor has already run BuildSlides, so Screens is filled before this
            // loop runs.
            foreach (var screen in Screens)
            {
                screen.Buttons |= ButtonFlags.Ok;
            }
        }

        protected override void Next()
        {
            // On the last slide the carousel moves on to the thank-you screen; on earlier slides
            // it advances.
            if (IsLastSlide())
            {
                NextScreen();
            }
            else
            {
                NextSlide();
            }
        }
    }
}
