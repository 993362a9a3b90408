/*
 * This holds everything the ScreenController constructor copies. Payload is read only by
 * controllers that need extra data, such as the help screen.
 */
using System.Collections.Concurrent;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter.ScreenControllers
{
    class ScreenControllerParams
    {
        public string StateName;
        public UiLevel Level;
        public AppId AppId;
        public IRenderer Renderer;
        public CommHandler CommHandler;
        public BlockingCollection<UiMessage> UiMessages;
        public GuiTriggerData Payload;
    }
}
