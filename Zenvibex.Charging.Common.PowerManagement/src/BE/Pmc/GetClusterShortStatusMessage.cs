/*
 * Requests a compact cluster summary: whether it is enabled, load guard presence and connection,
 * total building and cluster power, whether all chargers are connected, and the per-phase cluster
 * and main fuse maxima.
 */
using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetClusterShortStatusRequest : RequestBase
    {
    }

    public class GetClusterShortStatusResponse : ResponseBase
    {
        public Boolean IsEnabled;
        public Boolean HasLoadGuard;
        public Boolean IsLoadGuardConnected;
        public Single TotalBuildingPower;
        public Boolean AllChargersConnected;
        public Single TotalClusterPower;
        public Phase3 ClusterMax;
        public Phase3 MainFuseMax;
    }
}
