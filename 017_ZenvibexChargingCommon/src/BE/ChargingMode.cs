namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingMode
    {
        /// <summary>
        /// Starts at 1, so a default zero value is neither mode.
        /// </summary>
        Fast = 1,
        Smart,
    }
}
