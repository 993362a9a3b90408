/*
 * Scope of a charging profile, from one connector up to a cluster.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingProfileLevel
    {
        Connector = 1,
        Charger,
        Cluster
    }
}
