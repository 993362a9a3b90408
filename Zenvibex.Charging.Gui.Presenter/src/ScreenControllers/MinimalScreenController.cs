/*
 * Controllers that show a single fixed ScreenDefinition build on this base. A subclass assigns
 * Screen, and Render draws it; nothing is drawn while Screen is null. Help only logs an error,
 * because no help screen is defined.
 */
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    abstract class MinimalScreenController : ScreenController
    {
        protected ScreenDefinition Screen;

        protected MinimalScreenController(ScreenControllerParams args)
            : base(args)
        {
        }

        protected override void Render()
        {
            Render(Screen);
        }

        protected override HelpScreenData GetHelpScreenData()
        {
            return null;
        }
    }
}
