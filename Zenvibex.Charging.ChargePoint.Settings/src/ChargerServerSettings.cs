using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	/// <summary>
	/// The charger's own server that the central system calls (SOAP). ExternalPort 0 and an empty
	/// ExternalIp mean the local port and address are announced.
	/// </summary>
	public class ChargerServerSettings
	{
		[RestartRequired]
		[IntRange(1, 65535)]
		public int Port { get; set; } = 8080;

		[RestartRequired]
		public bool UseSsl { get; set; }

		[RestartRequired]
		[IPRangeOrEmpty]
		public string ExternalIp { get; set; } = "";

		[RestartRequired]
		[IntRange(0, 65535)]
		public int ExternalPort { get; set; }

		[RestartRequired]
		[EnumRange]
		public SOAPDynamicIPInterfaceEnum SOAPDynamicIPInterface { get; set; } = SOAPDynamicIPInterfaceEnum.Ethernet;

		[RestartRequired]
		public bool RequireClientCertificate { get; set; }
	}
}
