namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingTariffPriceUnitType
    {
        /// <summary>
        /// Starts at 1, so a default zero value names no unit.
        /// </summary>
        Min = 1,
        H,
        KWh,
        Session,
        MaxKW
    }
}
