/*
 * Data for a transaction start on a connector: tag, start time, meter reading, optional
 * reservation, local-authentication flag and session id.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class TransactionStartedRequest
    {
        public int ConnectorId;
        public IdTag IdTag;
        public DateTime Timestamp;
        public int MeterStart;
        public int? ReservationId;
        public bool AuthenticatedLocally;
        public long SessionId;
    }
}
