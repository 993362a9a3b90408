/*
 * Event data with an edge side and optional limit; ChargingScheduleAlertService ignores both.
 */
using System;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    public class EdgeEventArgs : EventArgs
    {
        public EdgeSide Side;
        public Option<decimal> Limit;
    }
}
