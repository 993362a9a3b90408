/*
 * Heartbeat reply carrying only a current time value.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class HeartbeatResponse
    {
        public DateTime CurrentTime;
    }
}
