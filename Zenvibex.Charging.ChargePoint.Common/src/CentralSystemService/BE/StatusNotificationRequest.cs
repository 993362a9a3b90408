/*
 * Status report for one connector: status, error code, info text, timestamp and vendor error
 * details. An unset ErrorCode is ConnectorLockFailure.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class StatusNotificationRequest
    {
        public int ConnectorId;
        public ChargePointStatus Status;
        public ChargePointErrorCode ErrorCode;
        public string Info;
        public DateTime Timestamp;
        public string VendorId;
        public string VendorErrorCode;
    }
}
