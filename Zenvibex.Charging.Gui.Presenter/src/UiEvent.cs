/*
 * A UI input event with its duration, addressed to one screen controller. LayerManager forwards it
 * only while that controller is active.
 */
using System;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal class UiEvent : UiMessage
    {
        public ScreenController ScreenController;
        public Event Event;
        public TimeSpan Duration;
    }
}
