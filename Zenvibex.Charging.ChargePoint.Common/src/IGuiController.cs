/*
 * Controls the GUI: Start and Stop bracket its run, trigger events flow through a
 * BlockingCollection, and charger state can be queried.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;
using System.Collections.Concurrent;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public interface IGuiController
    {
        BlockingCollection<GuiTriggerEvent> EventQueue { get; }
        void MakeChargePointStartedTransition();
        void ShowServiceMenuNotification();
        void Start();
        void Stop(ChargePointStopReason reason);
        ChargerState GetChargerState();
    }
}
