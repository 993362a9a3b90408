/*
 * Message types and trigger data carried through the UI queue. ScreenSaverOn names the sender's
 * level and state, so LayerManager can drop requests from a controller no longer on screen.
 * TimerElapsed names its controller and is dropped once that controller is inactive.
 */
using System.Diagnostics.CodeAnalysis;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter
{
    public class HelpScreenData : GuiTriggerData {
        public Label[] Labels;
    }
    public class ScreenSaverData : GuiTriggerData { }

    public class LoadPreviousController : UiMessage
    {
        public AppId AppId;
        public UiLevel Level;
        public string CurrentStateName;
    }

    public class ScreenSaverOn : UiMessage
    {
        public AppId       AppId;
        public UiLevel     SenderLevel;
        public string      SenderStateName;
    }

    public class ScreenSaverOff : UiMessage
    {
        public AppId AppId;
    }

    internal class TimerElapsed : UiMessage
    {
        public ScreenController ScreenController { get; set; }
        public int                TimerIdx         { get; set; }
    }
}
