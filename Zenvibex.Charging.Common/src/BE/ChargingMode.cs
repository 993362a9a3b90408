namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingMode
    {
        /// <summary>
        /// Starts at 1, so a default zero value is neither mode.
        /// </summary>
        Fast = 1,
        Smart,
        Mode3,
        AC_1Phase,

        // Other names for the members above.
        Normal = Smart,
        Scheduled = Smart,
        Pidr = Smart
    }
}
