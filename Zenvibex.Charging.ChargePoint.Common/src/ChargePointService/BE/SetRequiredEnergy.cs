/*
 * Sets the energy required on a connector, optionally for one transaction, with camel-case JSON
 * keys.
 */
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class SetRequiredEnergy
	{
		[JsonProperty("connectorId")]
		public int ConnectorId;

		[JsonProperty("transactionId")]
		public int? TransactionId;

		[JsonProperty("requiredEnergy")]
		public int RequiredEnergy;
	}
}
