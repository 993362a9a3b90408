/*
 * Top-level central system settings: whether communication is enabled, the station identity,
 * vendor message types, and the nested client and charger-server sections.
 * GetPrimaryCenterProtocol derives the active protocol from the first configured server.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class CentralSystemCommunicationSettings
	{
		[RestartRequired]
		public bool CommunicationEnabled { get; set; }


		/// <summary>
		/// Returns Undefined when Client is null, when Servers is null, or when Servers is empty.
		/// Otherwise it returns the protocol of the first server, so any later servers are ignored
		/// here.
		/// </summary>
		public CentralSystemCommProtocolType GetPrimaryCenterProtocol()
		{
			if (Client?.Servers == null || Client.Servers.Length == 0)
			{
				return CentralSystemCommProtocolType.Undefined;
			}

			return Client.Servers[0].Protocol;
		}

		[RestartRequired]
		public string Identity { get; set; } = "G7000";

		/// <summary>
		/// The default is a one-element array holding the enum's default value, not an empty array.
		/// </summary>
		[RestartRequired]
		public VendorMessageEnum[] VendorMessages { get; set; } = new VendorMessageEnum[1];

		public CentralSystemClientSettings Client { get; set; } = new CentralSystemClientSettings();

		public ChargerServerSettings ChargerServer { get; set; } = new ChargerServerSettings();
	}
}
