/*
 * Authorization result for an id tag, with an optional expiry and an optional parent tag; both
 * transaction responses carry it.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class IdTagInfo
    {
        public AuthorizationStatus Status { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public IdTag? ParentIdTag { get; set; }

    }
}
