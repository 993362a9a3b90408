/*
 * Vendor message types 0–2. The three aliases reuse 0 or 1, never 2.
 */
namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum VendorMessageEnum
    {
        Zenvibex = 0,
        Ixsatec = 1,
        IntermediateValue = 2,
        ZenvibexExtensions = Zenvibex,
        StageNotification = Ixsatec,
        IxsatecTapDataTransfer = Ixsatec
    }
}
