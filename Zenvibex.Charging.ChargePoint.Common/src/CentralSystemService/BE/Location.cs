/*
 * Where a sampled value was measured, as used by SampledValue.Location.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum Location
    {
        Body,
        Cable,
        EV,
        Inlet,
        Outlet,
        Cluster,
        Building,
        Plug,
        Upstream
    }
}
