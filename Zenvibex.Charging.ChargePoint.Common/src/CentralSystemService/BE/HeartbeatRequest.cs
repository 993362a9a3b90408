/*
 * Empty request type; sending it is the whole message.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class HeartbeatRequest
    {
    }
}
