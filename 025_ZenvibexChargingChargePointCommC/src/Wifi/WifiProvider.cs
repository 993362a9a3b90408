using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zenvibex.Charging.ChargePoint.Wifi
{
    /// <summary>
    /// The charger's Wi-Fi link as the operating system reports it.
    /// </summary>
    public interface IWifi
    {
        /// <summary>Current state of the Wi-Fi interface; null when the charger has none.</summary>
        WifiStatus Status { get; }
    }

    public class WifiStatus
    {
        /// <summary>IPv4 address of the Wi-Fi interface; null while it has none.</summary>
        public IPAddress WanAddress { get; set; }
    }

    public static class WifiProvider
    {
        private static readonly IWifi _instance = new Wifi();

        public static IWifi GetInstance() => _instance;

        private class Wifi : IWifi
        {
            private const string InterfaceName = "wlan0";

            public WifiStatus Status
            {
                get
                {
                    var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == InterfaceName);
                    if (nic == null)
                        return null;

                    return new WifiStatus
                    {
                        WanAddress = nic.GetIPProperties().UnicastAddresses
                            .Select(a => a.Address)
                            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                    };
                }
            }
        }
    }
}
