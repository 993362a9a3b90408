/*
 * Wraps the transaction id that a remote stop should end.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class RemoteStopTransactionParams
	{
		private int _transactionId;

		public RemoteStopTransactionParams(int transactionId)
		{
			_transactionId = transactionId;
		}

		public int TransactionId { get { return _transactionId; } }
	}
}
