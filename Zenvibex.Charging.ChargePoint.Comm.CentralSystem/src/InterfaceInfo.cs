/*
 * Builds the URL at which the charge point's own server can be reached from outside. The
 * constructor fixes a format pattern once, using the primary central-system protocol and the SSL
 * setting, and leaves placeholders for host and port. GetPublicChargerAddress reads the settings
 * again on every call, chooses the host and port, and fills the pattern with them.
 */
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Wifi;
using IWifi = Zenvibex.Charging.ChargePoint.Wifi.IWifi;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public class InterfaceInfo : IInterfaceInfo
    {
        /// <summary>
        /// Composite format string with {0} for the host and {1} for the port, ending in the
        /// protocol's endpoint path. GetPublicChargerAddress fills it in.
        /// </summary>
        private readonly string _urlPattern;
        private readonly DriverCollection _drivers = DriverProvider.Instance;
        private readonly IWifi _wifi = WifiProvider.GetInstance();
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public InterfaceInfo()
        {
            var settings = ChargePointSettingsProvider.Settings.CentralSystem;

            if (settings.Client?.Servers == null || settings.Client.Servers.Length == 0)
            {
                _log.Error("Cannot determine public charger address.");
                _urlPattern = "";
            }

            var protocol = settings.GetPrimaryCenterProtocol();
            var netProtocol = GetNetProtocol(protocol);
            var endPoint = protocol.GetEndpoint();
            // The doubled braces come out of interpolation as literal {0} and {1}, so the result
            // stays a pattern for string.Format and does not contain values yet.
            _urlPattern = $"{netProtocol}://{{0}}:{{1}}/{endPoint}/";
        }


        public string GetPublicChargerAddress()
        {
            var settings = ChargePointSettingsProvider.Settings;
            var ip = settings.CentralSystem.ChargerServer.ExternalIp;
            var port = settings.CentralSystem.ChargerServer.ExternalPort;
            // A zero ExternalPort falls back to the server's own Port setting, with ExternalIp
            // kept as the host.
            if (port == 0)
            {
                port = settings.CentralSystem.ChargerServer.Port;
            }

            switch (settings.CentralSystem.ChargerServer.SOAPDynamicIPInterface)
            {
                case SOAPDynamicIPInterfaceEnum.Eth:
                    ip = _drivers.Network.State.Eth0.Ipv4.Address?.ToString() ?? "";
                    port = settings.CentralSystem.ChargerServer.Port;
                    break;

                case SOAPDynamicIPInterfaceEnum.Wifi:
                    ip = _wifi.Status?.WanAddress?.ToString() ?? "";
                    port = settings.CentralSystem.ChargerServer.Port;
                    break;

                case SOAPDynamicIPInterfaceEnum.Gsm:
                    ip = _drivers.Network.State.Gsm.Ipv4.Address?.ToString() ?? "";
                    port = settings.CentralSystem.ChargerServer.Port;
                    break;
            }

            return string.Format(_urlPattern, ip, port);
        }

        /// <summary>
        /// Maps the protocol to a URL scheme. OCPP1_6S gives http or https and OCPP1_6J gives ws or
        /// wss; the secure variant is chosen when ChargerServer.UseSsl is set.
        /// </summary>
        private static string GetNetProtocol(CentralSystemCommProtocolType protocol)
        {
            var settings = ChargePointSettingsProvider.Settings;
            var isSslEnabled = settings.CentralSystem.ChargerServer.UseSsl;

            switch (protocol)
            {
                case CentralSystemCommProtocolType.OCPP1_6S:
                    return isSslEnabled ? "https" : "http";
                case CentralSystemCommProtocolType.OCPP1_6J:
                    return isSslEnabled ? "wss" : "ws";
                // Any other protocol is logged and returns the scheme "unknown", so a URL is still
                // built, just with that scheme.
                default:
                    _log.Error("Unsupported central system communication protocol: " + protocol);
                    return "unknown";
            }
        }
    }
}
