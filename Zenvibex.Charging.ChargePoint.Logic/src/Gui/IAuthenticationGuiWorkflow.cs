/*
 * Declares a workflow that exposes its current ChargerState and takes a GuiTriggerEvent, answering
 * with a TransitionResult for the outcome.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    /// <summary>
    /// Interface for authentication workflow
    /// </summary>
    internal interface IAuthenticationGuiWorkflow
    {
        ChargerState CurrentState { get; }

        TransitionResult ApplyTrigger(GuiTriggerEvent triggerEvent);
    }
}
