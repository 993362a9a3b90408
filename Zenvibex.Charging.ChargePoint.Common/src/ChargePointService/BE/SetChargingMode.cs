/*
 * Request to set a connector's charging mode, with an optional transaction id and departure time;
 * Query.FillObject reads these same JsonProperty names as argument keys.
 */
using System;
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class SetChargingMode
	{
		[JsonProperty("connectorId")]
		public int ConnectorId;

		[JsonProperty("transactionId")]
		public int? TransactionId;

		[JsonProperty("chargingMode")]
		public ChargingMode ChargingMode;

        [JsonProperty("departureTime")]
        public Nullable<DateTime> DepartureTime;
	}
}
