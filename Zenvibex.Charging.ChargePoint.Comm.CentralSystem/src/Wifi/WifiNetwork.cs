using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Wifi
{
    /// <summary>
    /// A Wi-Fi network as a scan lists it (the web API's wifiStatus is built from it).
    /// </summary>
    public class WifiNetwork
    {
        public string Ssid { get; set; }
        public string Bssid { get; set; }
        public int Channel { get; set; }
        public int Strength { get; set; }
        public WifiNetworkMode Mode { get; set; }
        public WifiAuthenticationType Authentication { get; set; }
        public WifiEncryptionType Encryption { get; set; }
    }
}
