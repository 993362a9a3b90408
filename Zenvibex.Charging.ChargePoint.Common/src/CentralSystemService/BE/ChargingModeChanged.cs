/*
 * Reports a change of a connector's charging mode; the JsonProperty names give the camel-case JSON
 * keys, and TransactionId and DepartureTime may be null.
 */
using System;
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
	public class ChargingModeChanged
	{
		[JsonProperty("connectorId")]
		public int ConnectorId;

		[JsonProperty("transactionId")]
		public int? TransactionId;

		[JsonProperty("chargingMode")]
		public ChargingMode ChargingMode;

        [JsonProperty("departureTime")]
        public Nullable<DateTime> DepartureTime;

        [JsonProperty("timestamp")]
		public DateTime Timestamp;
	}
}
