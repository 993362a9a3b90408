/*
 * Configures the base screen controller factory with two namespace prefixes, each ending in a dot:
 * the shared ScreenControllers namespace and this presenter's own namespace.
 */
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter.Presenter
{
    internal class PresenterScreenControllerFactory : ScreenControllerFactory
    {
        public PresenterScreenControllerFactory() : base()
        {
            Namespaces = new[]
            {
                "Zenvibex.Charging.Gui.Presenter.ScreenControllers.",
                "Zenvibex.Charging.Gui.Presenter.Presenter."
            };
        }
    }
}
