using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Wifi
{
    /// <summary>
    /// The charger's Wi-Fi link as the operating system reports it.
    /// </summary>
    public interface IWifi
    {
        /// <summary>Current state of the Wi-Fi interface; null when the charger has none.</summary>
        WifiStatus Status { get; }

        /// <summary>The last status read if it is younger than maxAge, else a fresh one; link down when there is no interface.</summary>
        WifiStatus GetCachedStatus(TimeSpan maxAge);

        /// <summary>Provisions the configured network; false when the charger has no Wi-Fi interface.</summary>
        bool ApplySettings(WifiSettings settings);

        /// <summary>Resets the Wi-Fi module when its link stays down for two checks in a row.</summary>
        void StartWatchdog();

        void StopWatchdog();
    }

    public class WifiStatus
    {
        /// <summary>IPv4 address of the Wi-Fi interface; null while it has none.</summary>
        public IPAddress WanAddress { get; set; }

        public bool LinkIsUp { get; set; }
        /// <summary>Link quality from /proc/net/wireless; 0 when not reported.</summary>
        public int LinkQuality { get; set; }
        public TimeSpan ReportedUptime { get; set; }
        public bool WanHasDhcp { get; set; }
        public IPAddress WanMask { get; set; }
        public IPAddress WanGateway { get; set; }
        public IPAddress WanPrimaryDns { get; set; }
        public IPAddress WanSecondaryDns { get; set; }
        public string WanMac { get; set; }
        /// <summary>Signal level in dBm from /proc/net/wireless; 0 when not reported.</summary>
        public int LinkStrength { get; set; }
        /// <summary>Name (SSID) of the provisioned network while the link is up.</summary>
        public string LinkName { get; set; }
    }

    /// <summary>
    /// Writes the network's credentials where the connection manager (connman) provisions Wi-Fi
    /// services from.
    /// </summary>
    public static class Settings
    {
        public const string ConnmanConfigFile = "/var/lib/connman/zenvibex-wifi.config";

        public static void SetPassword(WifiSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConnmanConfigFile));
            File.WriteAllText(ConnmanConfigFile,
                "[service_zenvibex_wifi]\n" +
                "Type = wifi\n" +
                $"Name = {settings.Ssid}\n" +
                $"Passphrase = {settings.Password}\n");
        }
    }

    public static class WifiProvider
    {
        private static readonly IWifi _instance = new Wifi();

        public static IWifi GetInstance() => _instance;

        private class Wifi : IWifi
        {
            private const string InterfaceName = "wlan0";

            private readonly object _lockCache = new object();
            private WifiStatus _cachedStatus;
            private DateTime _cachedAtUtc;
            private string _ssid;
            private Timer _watchdog;
            private int _linkDownChecks;

            public bool ApplySettings(WifiSettings settings)
            {
                if (Status == null)
                    return false;

                Settings.SetPassword(settings);
                _ssid = settings.Ssid;
                return true;
            }

            public void StartWatchdog()
            {
                _watchdog ??= new Timer(_ =>
                {
                    _linkDownChecks = Status?.LinkIsUp == true ? 0 : _linkDownChecks + 1;
                    if (_linkDownChecks >= 2)
                    {
                        _linkDownChecks = 0;
                        DriverProvider.Instance.Wifi.Reset();
                    }
                }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }

            public void StopWatchdog()
            {
                _watchdog?.Dispose();
                _watchdog = null;
            }

            public WifiStatus GetCachedStatus(TimeSpan maxAge)
            {
                lock (_lockCache)
                {
                    if (_cachedStatus == null || DateTime.UtcNow - _cachedAtUtc > maxAge)
                    {
                        _cachedStatus = Status ?? new WifiStatus();
                        _cachedAtUtc = DateTime.UtcNow;
                    }
                    return _cachedStatus;
                }
            }

            private static int ReadLinkQuality()
            {
                // "wlan0: 0000   70.  -40.  -256 ..." : the third column is the link quality.
                var line = File.Exists("/proc/net/wireless") ? File.ReadLines("/proc/net/wireless").FirstOrDefault(l => l.TrimStart().StartsWith(InterfaceName + ":")) : null;
                var columns = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return columns != null && columns.Length > 2 && int.TryParse(columns[2].TrimEnd('.'), out var quality) ? quality : 0;
            }

            private static int ReadLinkStrength()
            {
                // The fourth column is the signal level in dBm.
                var line = File.Exists("/proc/net/wireless") ? File.ReadLines("/proc/net/wireless").FirstOrDefault(l => l.TrimStart().StartsWith(InterfaceName + ":")) : null;
                var columns = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return columns != null && columns.Length > 3 && int.TryParse(columns[3].TrimEnd('.'), out var level) ? level : 0;
            }

            public WifiStatus Status
            {
                get
                {
                    var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == InterfaceName);
                    if (nic == null)
                        return null;

                    var ipProperties = nic.GetIPProperties();
                    var ipv4 = ipProperties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    var dns = ipProperties.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
                    bool hasDhcp;
                    try
                    {
                        hasDhcp = ipProperties.GetIPv4Properties()?.IsDhcpEnabled ?? false;
                    }
                    catch (PlatformNotSupportedException)
                    {
                        hasDhcp = false;
                    }
                    return new WifiStatus
                    {
                        WanAddress = ipv4?.Address,
                        LinkIsUp = nic.OperationalStatus == OperationalStatus.Up,
                        LinkQuality = ReadLinkQuality(),
                        WanHasDhcp = hasDhcp,
                        WanMask = ipv4?.IPv4Mask,
                        WanGateway = ipProperties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork),
                        WanPrimaryDns = dns.FirstOrDefault(),
                        WanSecondaryDns = dns.Skip(1).FirstOrDefault(),
                        WanMac = nic.GetPhysicalAddress().ToString(),
                        LinkStrength = ReadLinkStrength(),
                        LinkName = nic.OperationalStatus == OperationalStatus.Up ? _ssid : null
                    };
                }
            }
        }
    }
}
