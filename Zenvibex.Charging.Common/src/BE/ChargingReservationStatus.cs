/*
 * Reservation states numbered from 1, so a zero value matches no named member.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingReservationStatus
    {
        WaitingToBeExecuted = 1,
        Executed,
        ReservationExpiredSessionNotExecuted,
        RemotelyCancelled,
        LocallyCancelled,

        // Other names for the members above.
        Accepted = WaitingToBeExecuted,
        Active = WaitingToBeExecuted,
        Finished = Executed,
        Expired = ReservationExpiredSessionNotExecuted,
        /// <summary>
        /// Cancelled and Canceled both map to remote cancellation, not to LocallyCancelled.
        /// </summary>
        Cancelled = RemotelyCancelled,
        Canceled = RemotelyCancelled,
        CancelledLocally = LocallyCancelled
    }
}
