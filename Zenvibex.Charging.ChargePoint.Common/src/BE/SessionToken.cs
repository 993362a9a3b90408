/*
 * Identity and timing data for one charging session: the authorizing user and identification ids,
 * mode, the tag and an optional parent tag, and the vehicle connection, proposed and selected
 * departure times.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class SessionToken
    {
        public long? UserId;
        public long? UserIdentificationId;
        public long? ReservationId;
        public long ChargingAuthorizationId;
        public ChargingMode? ChargingMode;
        public UserIdentificationType? UserIdentificationType;
        public IdTag IdTag;
        public IdTag? ParentIdTag;
        public DateTime VehicleConnectedTime;
        public DateTime ProposedDepartureTime;
        public DateTime? SelectedDepartureTime;
    }
}
