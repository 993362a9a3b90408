/*
 * Holds the status and returned data string of a data transfer.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
	public class DataTransferResponse
	{
		public DataTransferStatus Status;
		public string Data;
	}
}
