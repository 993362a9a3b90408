/*
 * Creates a screen controller from a controller name, UI level, app id and trigger payload.
 */
using System;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    internal interface IScreenControllerFactory
    {
        ScreenController Create(String controllerName, UiLevel level, AppId appId, GuiTriggerData payload);
    }
}
