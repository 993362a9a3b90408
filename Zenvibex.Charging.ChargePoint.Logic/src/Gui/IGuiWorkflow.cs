/*
 * Contract for a GUI workflow: ApplyTrigger moves it by a GuiTrigger, and CurrentState reports
 * where it stands.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    internal interface IGuiWorkflow
    {
        TransitionResult ApplyTrigger(GuiTrigger trigger);

        ChargerState CurrentState { get; }
    }
}
