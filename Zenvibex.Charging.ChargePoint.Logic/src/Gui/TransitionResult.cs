namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    /// <summary>
    /// Enumeration that represent transition result
    /// </summary>
    public enum TransitionResult
    {
        /// <summary>
        /// The trigger was dropped before reaching the state machine.
        /// </summary>
        Ignored,
        Applied,
        /// <summary>
        /// The state machine threw while handling the trigger.
        /// </summary>
        ForbiddenTrigger
    }
}
