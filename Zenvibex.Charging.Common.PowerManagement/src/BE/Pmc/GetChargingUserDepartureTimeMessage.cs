/*
 * Asks for a departure time for an id tag arriving at ArrivalTime; the response returns it as
 * DepartureTime.
 */
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetChargingUserDepartureTimeRequest : RequestBase
    {
        public string IdTag;
        public DateTime ArrivalTime;
    }

    public class GetChargingUserDepartureTimeResponse : ResponseBase
    {
        public DateTime DepartureTime;
    }
}
