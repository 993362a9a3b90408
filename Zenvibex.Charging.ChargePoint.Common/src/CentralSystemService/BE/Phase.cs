/*
 * Phase a sampled value applies to, including the neutral N.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum Phase
    {
        L1,
        L2,
        L3,
        N
    }
}
