/*
 * Rate units, watts or amperes; every other name aliases one of those two.
 */
namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public enum ChargingRateUnitType
    {
        W, A,
        Watts = W,
        Amperes = A,
        Amp = A,
        Current = A
    }
}
