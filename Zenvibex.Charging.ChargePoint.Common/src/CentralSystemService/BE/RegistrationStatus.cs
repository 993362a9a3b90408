/*
 * Possible registration outcomes; default(RegistrationStatus) is Accepted.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum RegistrationStatus
    {
        Accepted,
        Pending,
        Rejected
    }
}
