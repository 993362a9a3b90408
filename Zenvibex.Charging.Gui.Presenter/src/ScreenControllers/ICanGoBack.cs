/*
 * Lets a controller store and replace the controller it returns to.
 */
namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    interface ICanGoBack
    {
        ScreenController PreviousController { get; set; }
    }
}
