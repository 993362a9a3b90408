namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingReservationStatus
    {
        /// <summary>
        /// Starts at 1; only WaitingToBeExecuted is not a final state.
        /// </summary>
        WaitingToBeExecuted = 1,
        Executed,
        ReservationExpiredSessionNotExecuted,
        RemotelyCancelled,
        LocallyCancelled
    }
}
