/*
 * Names the sound patterns a beeper plays, seven signals plus None; the later names are aliases
 * sharing those values.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public enum BeepingMode
    {
        Startup,
        Swipe,
        AcceptedBeep,
        DeniedBeep,
        ChargingStarted,
        ChargingStopped,
        ServiceBeep,
        None,

        // Spellings used by the callers for the patterns above.
        Okay = Startup,
        Successful = Swipe,
        AcceptedTransactionWillBeStarted = AcceptedBeep,
        RejectedTransactionBeStarted = DeniedBeep,
        /// <summary>
        /// Error and RejectedTransactionBeStarted both equal DeniedBeep, so once converted the
        /// three names cannot be told apart.
        /// </summary>
        Error = DeniedBeep,
        ServiceButtonPressed = ServiceBeep
    }
}
