/*
 * Profile kinds that ChargingProfile uses to choose its start and expiry rules.
 */
namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public enum ChargingProfileKind
    {
        Absolute, Recurring, Relative
    }
}
