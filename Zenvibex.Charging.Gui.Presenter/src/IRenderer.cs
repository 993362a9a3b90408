/*
 * Renderer contract that exposes the charge point model, a render entry point and a settable
 * active screen controller.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter
{
    interface IRenderer
    {
        ChargePointModel Model { get; }
        void Render(RenderRequest renderRequest);
        ScreenController ActiveScreenController { get; set; }
    }
}
