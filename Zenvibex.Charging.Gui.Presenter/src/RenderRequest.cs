/*
 * Carries one screen to draw together with the requesting application and screen controller.
 * ToString renders it as JSON.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter
{
    using Zenvibex.Charging.Gui.Common;

    internal class RenderRequest
    {
        public AppId AppId;
        public ScreenController ScreenController;
        public ScreenDefinition Screen;

        public override string ToString()
        {
            return JsonHelper.Serialize(this);
        }
    }
}
