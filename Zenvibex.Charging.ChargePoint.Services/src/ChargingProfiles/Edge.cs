/*
 * One period boundary in EdgeList: time, side, owning period, other open periods.
 */
using System;


namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    internal class Edge
    {
        public DateTime Time;
        public EdgeSide Side;
        public int StabIndex;
        public AbsolutePeriod Period;
    }
}
