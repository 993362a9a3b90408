using System;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	/// <summary>
	/// How often the charger's database is cleaned and how many rows of each table are kept.
	/// </summary>
	public class DalSettings
	{
		[RestartRequired]
		[TimeSpanRange(60, 7 * 24 * 3600)]
		public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(24);

		[IntRange(10, 100000)]
		public int MaxChargingAuthorizations { get; set; } = 5000;

		[IntRange(10, 100000)]
		public int MaxChargingReservations { get; set; } = 5000;

		[IntRange(10, 100000)]
		public int MaxChargingSessions { get; set; } = 5000;

		[IntRange(10, 100000)]
		public int MaxEnergyConsumptions { get; set; } = 5000;

		[IntRange(10, 100000)]
		public int MaxEvents { get; set; } = 5000;

		[IntRange(10, 100000)]
		public int MaxPowerSamples { get; set; } = 10000;
	}
}
