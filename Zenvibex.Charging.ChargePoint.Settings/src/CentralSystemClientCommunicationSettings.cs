/*
 * Describes one central system server connection: its URL, client certificate and protocol, with
 * the protocol defaulting to OCPP1_6S and all three marked RestartRequired.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class CentralSystemClientCommunicationSettings
	{
		[RestartRequired]
		public string Url { get; set; } = "";

		[RestartRequired]
		public string ClientCertificate { get; set; } = "";

		[RestartRequired]
		[EnumRange]
		public CentralSystemCommProtocolType Protocol { get; set; } = CentralSystemCommProtocolType.OCPP1_6S;
	};
}
