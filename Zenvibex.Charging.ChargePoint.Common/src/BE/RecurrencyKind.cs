/*
 * Recurrence period; ChargingProfile treats anything other than Daily, including null, as weekly.
 */
namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public enum RecurrencyKind
    {
        Daily, Weekly
    }
}
