/*
 * Wraps the connector id, kept as a string, for an unlock request.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class UnlockConnectorParams
	{
		private string _connectorId;

		public UnlockConnectorParams(string connectorId)
		{
			_connectorId = connectorId;
		}

		public string ConnectorId { get { return _connectorId; } }
	}
}
