/*
 * Currencies numbered from 1; each upper-case alias shares its partner's value.
 */
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum Currency
    {
        Eur = 1,
        Gbp = 2,
        Usd = 3,
        Hrk = 4,
        Chf = 5,
        EUR = Eur,
        GBP = Gbp,
        USD = Usd,
        HRK = Hrk,
        CHF = Chf
    }
}
