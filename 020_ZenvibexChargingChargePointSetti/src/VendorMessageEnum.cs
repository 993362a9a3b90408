namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum VendorMessageEnum
    {
        /// <summary>
        /// The explicit numbers matter if the vendor-message list is stored numerically.
        /// </summary>
        Zenvibex = 0,
        Ixsatec = 1
    }
}
