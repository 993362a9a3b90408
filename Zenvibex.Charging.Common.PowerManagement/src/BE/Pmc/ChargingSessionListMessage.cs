/*
 * Sends an array of cluster charging sessions; the response has no fields.
 */
namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class ChargingSessionListRequest : RequestBase
    {
        public ClusterChargingSession[] Sessions;
    }

    public class ChargingSessionListResponse : ResponseBase
    {
    }
}
