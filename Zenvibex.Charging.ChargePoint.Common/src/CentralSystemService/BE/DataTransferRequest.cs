/*
 * Carries a vendor id, message id and data string for a data transfer.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
	public class DataTransferRequest
	{
		public string VendorId;
		public string MessageId;
		public string Data;
	}
}
