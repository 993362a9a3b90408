/*
 * Mutable result of a data transfer: a status plus a returned data string.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class DataTransferResult
	{
		public DataTransferStatus Status { get; set; }
		public string Data { get; set; }
	}
}
