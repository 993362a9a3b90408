/*
 * Holds a charging reservation for one connector, with an optional expiry, user identification and
 * backend reference.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    public class ChargingReservation
    {
        // same ChargingReservationId as the one sent to Logic
        public long ChargingReservationId;

        public int ConnectorId;

        public ChargingReservationStatus ChargingReservationStatus;

        public DateTime ReceivedDate;

        public DateTime? ExpiryDate;

        public long? UserIdentificationId;

        public UserIdentificationType? UserIdentificationType;

        public string IdentificationCode;

        public string
            ParentIdentificationCode; // ParentIdTag

        /// <summary>
        /// A nullable int, unlike the long ChargingReservationId, so it can be absent.
        /// </summary>
        public int? BackendReservationId;
    }
}
