/*
 * Sets a km per kWh rate for a connector, optionally tied to a transaction.
 */
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class SetChargingRateKmPerKWh
	{
		[JsonProperty("connectorId")]
		public int ConnectorId;

		[JsonProperty("transactionId")]
		public int? TransactionId;

		[JsonProperty("rate")]
		public float Rate;
	}
}
