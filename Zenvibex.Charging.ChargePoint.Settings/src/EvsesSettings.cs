/*
 * Holds the EVSEs of the charge point with their connectors, meters, grid wiring, locks and
 * protection limits, as settings objects that are stored together as one list. EvsesSettings is
 * that list and offers lookups by EVSE id and by connector id. Renumber rewrites both kinds of id
 * from list order, so the stored ids match the positions the lookups search. Attributes on the
 * properties (Readonly, RestartRequired, IntRange, EnumRange) tell the code that applies updates
 * which values may change, which need a restart and in what range.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	/// <summary>
	/// The EVSEs of the charge point; one file, a JSON array. Connector ids run on across EVSEs.
	/// A new list is empty: ChargePointSettingsManager adds the EVSEs the model has.
	/// </summary>
	public class EvsesSettings : List<EvseSettings>
	{
		/// <summary>
		/// Numbers EVSEs from 1 in list order and connectors from 1 across all EVSEs.
		/// </summary>
		public void Renumber()
		{
			// The counter is shared across EVSEs, so two EVSEs with two connectors each get
			// connector ids 1, 2 and then 3, 4.
			int connectorId = 0;
			for (int i = 0; i < Count; ++i)
			{
				this[i].EvseId = i + 1;
				foreach (var connector in this[i].Connectors)
					connector.ConnectorId = ++connectorId;
			}
		}

		/// <summary>
		/// Returns null when no EVSE has the id; if ids repeat, the first EVSE in list order wins.
		/// </summary>
		public EvseSettings GetEvseById(int evseId) => this.FirstOrDefault(e => e.EvseId == evseId);

		/// <summary>
		/// Scans the connectors of each EVSE in order and returns the first EVSE holding the id, or
		/// null.
		/// </summary>
		public EvseSettings GetEvseByConnectorId(int connectorId) =>
			this.FirstOrDefault(e => e.Connectors.Any(c => c.ConnectorId == connectorId));

		/// <summary>
		/// Flattens all connectors in list order, so the result is null for an unknown id and the
		/// first match for a repeated id.
		/// </summary>
		public ConnectorSettings GetConnectorById(int connectorId) =>
			this.SelectMany(e => e.Connectors).FirstOrDefault(c => c.ConnectorId == connectorId);

		/// <summary>
		/// A fresh list on each call; changing it does not change the settings.
		/// </summary>
		public IList<int> GetConnectorsIds() => this.SelectMany(e => e.Connectors).Select(c => c.ConnectorId).ToList();
	}

	public class EvseSettings
	{
		public EvseSettings()
		{
		}

		/// <summary>
		/// The single connector takes the EVSE's id as its connector id, which equals what Renumber
		/// would assign while every EVSE has exactly one connector.
		/// </summary>
		public EvseSettings(int evseId, string model)
		{
			EvseId = evseId;
			EvseCode = evseId.ToString();
			Connectors = new[] { new ConnectorSettings { ConnectorId = evseId } };
		}

		[Readonly]
		public int EvseId { get; set; } = 1;

		public string EvseCode { get; set; } = "1";

		/// <summary>
		/// A parameterless EVSE starts with one connector whose id is 1.
		/// </summary>
		public ConnectorSettings[] Connectors { get; set; } = { new ConnectorSettings() };

		public MeterSettings Meter { get; set; } = new MeterSettings();

		public GridConnectionSettings GridConnection { get; set; } = new GridConnectionSettings();

		public ParkingSensorSettings ParkingSensor { get; set; } = new ParkingSensorSettings();

		/// <summary>
		/// Limits in percent of the measured target current, each held for Interval meter samples.
		/// </summary>
		public OvercurrentSettings[] Overcurrent { get; set; } =
		{
			new OvercurrentSettings { Limit = 110, Interval = 100 },
			new OvercurrentSettings { Limit = 130, Interval = 10 }
		};

		/// <summary>
		/// Settings marked RestartRequired are reported as such when changed.
		/// </summary>
		[RestartRequired]
		public bool SWOvercurrentProtectionEnabled { get; set; }

		[RestartRequired]
		[EnumRange]
		public LeakageDevice LeakageDevice { get; set; } = LeakageDevice.NoLeakageDevice;

		public RcdSettings Rcd { get; set; } = new RcdSettings();

		public TemperatureControlSettings TemperatureControl { get; set; } = new TemperatureControlSettings();
	}

	public class MeterSettings
	{
		[Readonly]
		[EnumRange]
		public MeterType MeterType { get; set; } = MeterType.IntegratedAfe;

		[Readonly]
		public string SerialNumber { get; set; } = "";
	}

	public class ConnectorSettings
	{
		[Readonly]
		public int ConnectorId { get; set; } = 1;

		[Readonly]
		[EnumRange]
		public ConnectorType Type { get; set; } = ConnectorType.SocketType2;

		[RestartRequired]
		[EnumRange]
		public ConnectorStateMachine DefaultStateMachine { get; set; } = ConnectorStateMachine.Iec61851;

		[RestartRequired]
		[IntRange(10, 600)]
		public int StartChargingTimeoutSeconds { get; set; } = 60;

		[Readonly]
		public NumberOfPhases NumberOfPhases { get; set; } = NumberOfPhases.Three;

		[Readonly]
		public int HardwareMaxCurrent { get; set; } = 32;

		[Readonly]
		public int HardwareMaxVoltage { get; set; } = 230;

		/// <summary>
		/// Both limits accept 6 to 32 A; the hardware maximum is a separate read-only value.
		/// </summary>
		[IntRange(6, 32)]
		public int CustomMaxCurrent { get; set; } = 32;

		public bool UseDifferentLimitForSinglePhaseCharging { get; set; }

		[IntRange(6, 32)]
		public int CustomMaxCurrentSinglePhase { get; set; } = 32;

		public LockingSettings Locking { get; set; } = new LockingSettings();

		/// <summary>
		/// MemberwiseClone is shallow: the clone shares the same LockingSettings object, so
		/// changing Locking through the clone also changes the original's.
		/// </summary>
		public ConnectorSettings Clone() => (ConnectorSettings)MemberwiseClone();
	}

	public class LockingSettings
	{
		[Readonly]
		public bool IsPlugLockingInstalled { get; set; } = true;

		[RestartRequired]
		public bool IsPlugLockingEnabled { get; set; } = true;

		/// <summary>
		/// The plug is locked only where a lock is fitted and switched on.
		/// </summary>
		public bool ShouldLockPlug(AuthorizationType authorizationType) => IsPlugLockingInstalled && IsPlugLockingEnabled;
	}

	/// <summary>
	/// Maps each EVSE line to the grid phase it is wired to; the defaults are the straight L1-L1,
	/// L2-L2, L3-L3 wiring.
	/// </summary>
	public class GridConnectionSettings
	{
		[RestartRequired]
		public bool ConnectedToASinglePhase { get; set; }

		[RestartRequired]
		[EnumRange]
		public GridPhase EvseL1ConnectedToPhase { get; set; } = GridPhase.L1;

		[RestartRequired]
		[EnumRange]
		public GridPhase EvseL2ConnectedToPhase { get; set; } = GridPhase.L2;

		[RestartRequired]
		[EnumRange]
		public GridPhase EvseL3ConnectedToPhase { get; set; } = GridPhase.L3;
	}
}
