/*
 * Window abstraction: screens are set by index together with a culture, shown with Present by
 * offset, and input is read back as events.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Zenvibex.Charging.Gui.Presenter
{
    public interface IWindow
    {
        int Width { get; }
        int Height { get; }

        void SetScreen(int index, ScreenDef def, Culture culture);
        void Present(int offset);
        IEnumerable<Event> GetEvents();
        void PushUserEvent();
    }
}
