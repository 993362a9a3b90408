/*
 * Limits for one transaction: energy, duration and an optional SOC limit; unlike the other keys,
 * the SOCLimit JSON key is not camel-case.
 */
using System;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE
{
	public class SetTxLimits
	{
		[JsonProperty("transactionId")]
		public int TransactionId;

		[JsonProperty("energyLimit")]
		public int EnergyLimit;

		[JsonProperty("durationLimit")]
		public TimeSpan DurationLimit;

		[JsonProperty("SOCLimit")]
		public float? SOCLimit;
	}
}
