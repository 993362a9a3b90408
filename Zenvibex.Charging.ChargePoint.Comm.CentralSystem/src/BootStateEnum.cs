/*
 * Lists the boot states: none, pending, rejected and accepted.
 */
namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public enum BootStateEnum
    {
        None,
        Pending,
        Rejected,
        Accepted,
    }
}
