/*
 * Single-method contract that receives a RenderRequest to render.
 */
namespace Zenvibex.Charging.Gui.Presenter
{
    interface IGuiThreadWorker
    {
        void Render(RenderRequest renderRequest);
    }
}
