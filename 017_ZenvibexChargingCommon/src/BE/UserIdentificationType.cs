namespace Zenvibex.Charging.Common.BE
{
    public enum UserIdentificationType
    {
        /// <summary>
        /// Starts at 1, so a default zero value names no identification type.
        /// </summary>
        RfidCard = 1,
        Remote,
        PinCode,
        CarId,
        PlugAndCharge,
        CreditCard
    }
}
