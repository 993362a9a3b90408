/*
 * Holds what a client sends to join a Wi-Fi network: SSID, password, authentication and encryption
 * types, along with DHCP and automatic-DNS flags and strings for a static address, netmask,
 * gateway and primary and secondary DNS.
 */
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class WifiConnectRequest
    {
        public string ssid;
        public string password;
        public WifiAuthenticationType authenticationType;
        public WifiEncryptionType encryptionType;
        public bool dhcpEnabled;
        public string wanAddress;
        public string wanNetmask;
        public string wanGateway;
        public bool obtainDnsServerAddressAutomatically;
        public string primaryDns;
        public string secondaryDns;
    }
}
