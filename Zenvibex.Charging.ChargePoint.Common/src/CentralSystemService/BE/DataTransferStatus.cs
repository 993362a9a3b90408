/*
 * Possible results of a data transfer; the default value is Accepted.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public enum DataTransferStatus
    {
        Accepted,
        Rejected,
        UnknownMessageId,
        UnknownVendorId
    }
}
