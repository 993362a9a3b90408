namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    /// <summary>
    /// Class to define a reservation update event.
    /// </summary>
    public class ReservationsUpdatedInternalEvent : InternalEvent
    {
        /// <summary>
        /// See <see cref="ReservationsUpdatedInternalEvent"/>
        /// </summary>
        public ReservationsUpdatedInternalEvent(): base()
        {
        }
    }
}
