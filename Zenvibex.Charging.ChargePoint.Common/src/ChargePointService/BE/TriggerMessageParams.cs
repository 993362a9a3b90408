/*
 * Asks the charge point to send a given message; the connector id is kept as a string and both
 * values are fixed by the constructor.
 */
namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class TriggerMessageParams
	{
		private MessageTrigger _requestedMessage;
		private string _connectorId;

		public TriggerMessageParams(MessageTrigger requestedMessage, string connectorId)
		{
			_requestedMessage = requestedMessage;
			_connectorId = connectorId;
		}

		public MessageTrigger RequestedMessage { get { return _requestedMessage; } }
		public string ConnectorId { get { return _connectorId; } }
	}
}
