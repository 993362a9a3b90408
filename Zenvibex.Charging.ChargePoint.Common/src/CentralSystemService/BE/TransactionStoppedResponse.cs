/*
 * Reply to a transaction stop, holding the tag's authorization result.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class TransactionStoppedResponse
    {
        public IdTagInfo IdTagInfo;
    }
}
