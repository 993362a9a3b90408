/*
 * Holds the vendor id, message id and data string of a data transfer sent to the charge point; all
 * three are set once through the constructor.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class DataTransferParams
	{
		private string _vendorId;
		private string _messageId;
		private string _data;

		public DataTransferParams(string vendorId, string messageId, string data)
		{
			_vendorId = vendorId;
			_messageId = messageId;
			_data = data;
		}

		public string VendorId { get { return _vendorId; } }
		public string MessageId { get { return _messageId; } }
		public string Data { get { return _data; } }
	}
}
