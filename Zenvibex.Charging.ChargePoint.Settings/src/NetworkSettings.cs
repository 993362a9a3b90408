/*
 * Describes the network configuration as a tree of LAN, Wi-Fi, PLC LAN, GSM and time-server
 * settings. Each sub-object is created by an initializer, so no branch is null after construction.
 * The model-string constructor only decides whether the Wi-Fi and GSM modules count as installed
 * and enabled, and every other value keeps its default. IP4Settings is reused by the LAN, PLC LAN
 * and Wi-Fi WAN branches.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class NetworkSettings
    {
        public LanSettings Lan { get; set; } = new LanSettings();

        public WifiSettings Wifi { get; set; } = new WifiSettings();

        public PlcLanSettings PlcLan { get; set; } = new PlcLanSettings();
        
        public GsmSettings Gsm { get; set; } = new GsmSettings();

        /// <summary>
        /// Starts empty rather than null, so callers can enumerate it without a null check.
        /// </summary>
        public string[] Timeservers { get; set; } = new string[0];

        /// <summary>
        /// Leaves every IsInstalled and IsEnabled flag false.
        /// </summary>
        public NetworkSettings(){}

        /// <summary>
        /// Reads only the tenth character of the model. Property initializers run before this body,
        /// so Wifi and Gsm already exist here. A null or shorter model makes the lifted comparison
        /// model?.Length &gt; 9 false, which leaves both modules off. For example, a tenth
        /// character of '6' turns Wi-Fi on and GSM off, and '8' does the reverse. Any other
        /// character turns both off, and no single character turns both on.
        /// </summary>
        public NetworkSettings(string model)
        {
            bool isWifiIncluded = model?.Length > 9 && (model[9] == '2' || model[9] == '6');
            bool isGsmIncluded = model?.Length > 9 && (model[9] == '4' || model[9] == '8');

            Wifi.IsInstalled = isWifiIncluded;
            Wifi.IsEnabled = isWifiIncluded;
            Gsm.IsInstalled = isGsmIncluded;
            Gsm.IsEnabled = isGsmIncluded;
        }
    }

    public class LanSettings
    {
        public IP4Settings IP4 { get; set; } = new IP4Settings();
    }

    public class WifiSettings
    {
        [Readonly]
        public bool IsInstalled { get; set; }

        [RestartRequired]
        public bool IsEnabled { get; set; }

        [RestartRequired]
        public string Ssid { get; set; } = "";

        [RestartRequired]
        [EnumRange]
        public WifiOperationMode OperationMode { get; set; } = WifiOperationMode.Client;

        [RestartRequired]
        [EnumRange]
        public WifiAuthenticationType AuthenticationType { get; set; }

        [RestartRequired]
        [EnumRange]
        public WifiEncryptionType EncryptionType { get; set; }

        [RestartRequired]
        [Obfuscate]
        public string Password { get; set; } = "";
        
        public IP4Settings Wan { get; set; } = new IP4Settings();
    }

    public class PlcLanSettings
    {
        [Readonly]
        public bool IsInstalled { get; set; }

        [RestartRequired]
        public bool IsEnabled { get; set; }

        [RestartRequired]
        public string Mac { get; set; } = "";

        public IP4Settings IP4 { get; set; } = new IP4Settings();
    }

    public class GsmSettings
    {
        [Readonly]
        public bool IsInstalled { get; set; }

        [RestartRequired]
        public bool IsEnabled { get; set; }

        [RestartRequired]
        public string Apn { get; set; } = "";

        [RestartRequired]
        public string UserName { get; set; } = "";

        [RestartRequired]
        [Obfuscate]
        public string Password { get; set; } = "";
    }

    public class IP4Settings
    {
        [RestartRequired]
        public bool DhcpEnabled { get; set; } = true;

        [RestartRequired]
        [IPRangeOrEmpty]
        public string Address { get; set; } = "";

        [RestartRequired]
        [IPRangeOrEmpty]
        public string Netmask { get; set; } = "";

        [RestartRequired]
        [IPRangeOrEmpty]
        public string Gateway { get; set; } = "";

        [RestartRequired]
        public bool ObtainDnsServerAddressAutomatically { get; set; } = true;

        [RestartRequired]
        [IPRangeOrEmpty]
        public string PrimaryDns { get; set; } = "";

        [RestartRequired]
        [IPRangeOrEmpty]
        public string SecondaryDns { get; set; } = "";
    }
}
