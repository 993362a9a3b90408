/*
 * Public enum of four status values; its default value is Requested.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    public enum AuthenticationStatus
    {
        Requested,
        Verifying,
        Fail,
        Success,
    }
}
