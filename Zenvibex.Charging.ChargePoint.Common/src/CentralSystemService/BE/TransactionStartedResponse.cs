/*
 * Backend-assigned transaction id plus the tag's authorization result.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class TransactionStartedResponse
    {
        public int BackendTransactionId;
        public IdTagInfo IdTagInfo;
    }
}
