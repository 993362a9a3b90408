/*
 * Lists EVSE states with explicit numbers 0 to 10, then alias names that each reuse one of those
 * numbers.
 */
namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Unknown is zero; the numbering differs from ChargePointStatus, so map members by name.
    /// </summary>
    public enum EvseState
    {
        Unknown = 0,
        Available = 1,
        Preparing = 2,
        Charging = 3,
        SuspendedEVSE = 4,
        SuspendedEV = 5,
        Finishing = 6,
        Reserved = 7,
        Unavailable = 8,
        Faulted = 9,
        Occupied = 10,

        // Other names for the members above.
        Zero = Unknown,
        Undefined = Unknown,
        Absent = Unknown,
        NoVehicleConnected = Available,
        Unplugged = Available,
        Session = Preparing,
        /// <summary>
        /// SuspendedEv differs from SuspendedEV only by case; both equal 5, so a case-insensitive
        /// parse gives the same state.
        /// </summary>
        SuspendedEv = SuspendedEV,
        SuspendedEvse = SuspendedEVSE,
        PausedByEv = SuspendedEV,
        PausedByEvse = SuspendedEVSE,
        InterruptedByEv = SuspendedEV,
        InterruptedByEvse = SuspendedEVSE,
        ChargeSuspendedByEvse = SuspendedEVSE,
        ChargeSuspendedByChargePoint = SuspendedEVSE,
        /// <summary>
        /// Finished and Completed equal Finishing, 6, so there is no separate finished state.
        /// </summary>
        Finished = Finishing,
        Completed = Finishing,
        Disabled = Unavailable,
        InFault = Faulted,
        PausedFault = Faulted
    }
}
