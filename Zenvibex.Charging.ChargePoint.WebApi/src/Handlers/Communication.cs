/*
 * Web API handlers for the charger's communication links. Each handler reads the shared settings
 * or asks a driver from the DriverCollection, then answers through the RequestHandler response
 * builders, with error codes 1801 to 1806. Wi-Fi connect is the one handler that writes settings:
 * it saves the new network through ChargePointSettingsProvider before resetting the adapter.
 * Central system status and the heartbeat test use the process-wide CommHandlerProvider instance.
 * Modem calls return tasks that are read with Result, so those requests block until the modem
 * answers.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.WebApi.BE;
using Zenvibex.Charging.ChargePoint.Wifi;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Wi-Fi, PLC, GSM and central system links, and network diagnostics.
    /// </summary>
    internal class Communication : RequestHandler
    {
        private readonly DriverCollection _drivers;

        public Communication(DriverCollection drivers)
        {
            _drivers = drivers;
        }

        /// <summary>
        /// The configured network with the link's state; isUp stays false while Wi-Fi is not
        /// installed and enabled.
        /// </summary>
        public HttpResponse GetWifiStatus(HttpRequest request, Query query)
        {
            // The configured network is reported even while Wi-Fi is unused; only the link state
            // depends on the check below.
            var settings = ChargePointSettingsProvider.Settings.Network.Wifi;
            var response = wifiStatus.FromModel(new WifiNetwork
            {
                Ssid = settings.Ssid,
                Authentication = settings.AuthenticationType,
                Encryption = settings.EncryptionType
            });
            if (settings.IsInstalled && settings.IsEnabled)
            {
                // The link state is added on top of the configured values already in the response.
                response.FillFromModel(WifiProvider.GetInstance().GetCachedStatus(TimeSpan.Zero));
            }
            return BuildGetResponse(response);
        }

        /// <summary>
        /// Stores the network to join and resets the adapter so it connects with it.
        /// </summary>
        public HttpResponse PostWifiConnect(HttpRequest request, Query query)
        {
            var connect = query.FillObject(new WifiConnectRequest());
            // Only ssid is required; any optional text field left out is stored as an empty string
            // instead of null.
            if (string.IsNullOrEmpty(connect.ssid))
            {
                return BuildErrorResponse(1801, "Missing ssid");
            }
            // This is the cached settings object, so other readers see the new values as soon as
            // each line assigns them.
            var settings = ChargePointSettingsProvider.Settings;
            var wifi = settings.Network.Wifi;
            wifi.Ssid = connect.ssid;
            wifi.Password = connect.password ?? "";
            wifi.AuthenticationType = connect.authenticationType;
            wifi.EncryptionType = connect.encryptionType;
            wifi.Wan.DhcpEnabled = connect.dhcpEnabled;
            wifi.Wan.Address = connect.wanAddress ?? "";
            wifi.Wan.Netmask = connect.wanNetmask ?? "";
            wifi.Wan.Gateway = connect.wanGateway ?? "";
            wifi.Wan.ObtainDnsServerAddressAutomatically = connect.obtainDnsServerAddressAutomatically;
            wifi.Wan.PrimaryDns = connect.primaryDns ?? "";
            wifi.Wan.SecondaryDns = connect.secondaryDns ?? "";
            // The settings are saved before the reset, so a failed reset still leaves them saved
            // and answers 1802.
            ChargePointSettingsProvider.Save(settings);
            return _drivers.Wifi.Reset() ? BuildSuccessResponse(0) : BuildErrorResponse(1802, "Wi-Fi reset failed");
        }

        public HttpResponse PostPlcLanPair(HttpRequest request, Query query)
        {
            // Success depends only on the driver's boolean result.
            return _drivers.Plc.PairLan() ? BuildSuccessResponse(0) : BuildErrorResponse(1803, "PLC pairing failed");
        }

        public HttpResponse GetGsmStatus(HttpRequest request, Query query)
        {
            // A null SIM info gives simPresent false and a null pinRequired; a null registration
            // gives linkStrength 0 and null names.
            var sim = _drivers.Modem.GetSimInfo().Result;
            var registration = _drivers.Modem.GetRegistration().Result;
            // An uptime of zero is reported when no connection time is known.
            var gsm = _drivers.Network.State.Gsm;
            return BuildGetResponse(new GsmStatusResponse
            {
                simPresent = sim?.Present ?? false,
                pinRequired = sim?.PinRequired,
                networkRegistration = registration?.Status.ToString(),
                networkName = registration?.Name,
                linkStrength = registration?.Strength ?? 0,
                wanAddress = gsm.Ipv4.Address?.ToString(),
                uptime = gsm.ConnectedSince ?? TimeSpan.Zero
            });
        }

        /// <summary>
        /// "pin" unlocks the PIN named by "type" (the one the SIM asks for when not given).
        /// </summary>
        public HttpResponse UnlockSim(HttpRequest request, Query query)
        {
            var pin = query["pin"];
            if (!pin.HasValue)
            {
                return BuildErrorResponse(1804, "Missing pin");
            }
            // The SIM info is fetched even when type is given, because it is evaluated as Or's
            // argument before Or runs.
            var type = query["type"].Or(_drivers.Modem.GetSimInfo().Result?.PinRequired);
            return _drivers.Modem.UnlockPin(type, pin.Value).Result ? BuildSuccessResponse(0) : BuildErrorResponse(1805, "Unlocking SIM failed");
        }

        /// <summary>
        /// DNS, ping and route to "hostname".
        /// </summary>
        public HttpResponse NetworkDiagnostics(HttpRequest request, Query query)
        {
            var hostname = query["hostname"];
            // A hostname that is present but empty is refused like a missing one.
            if (!hostname.HasValue || string.IsNullOrEmpty(hostname.Value))
            {
                return BuildErrorResponse(1806, "Missing hostname");
            }
            var diagnostics = new NetworkDiagnostics();
            diagnostics.GetInformation(hostname.Value);
            return BuildGetResponse(diagnostics);
        }

        public HttpResponse GetCentralSystemStatus(HttpRequest request, Query query)
        {
            // The endpoint is the first configured server's URL, or null when no servers are
            // configured.
            var settings = ChargePointSettingsProvider.Settings.CentralSystem;
            var commHandler = CommHandlerProvider.Instance;
            return BuildGetResponse(new CentralSystemStatusResponse
            {
                endpoint = settings.Client.Servers?.FirstOrDefault()?.Url,
                protocol = settings.GetPrimaryCenterProtocol(),
                status = commHandler.CommunicationStatus,
                lastReceivedMessage = commHandler.LastMessageTime
            });
        }

        /// <summary>
        /// Sends a heartbeat; its answer shows in centralSystemStatus.
        /// </summary>
        public HttpResponse PostCentralSystemStatusCommunicationTest(HttpRequest request, Query query)
        {
            // Success means only that the heartbeat was triggered; the center's answer is not
            // awaited here.
            CommHandlerProvider.Instance.TriggerHeartbeat();
            return BuildSuccessResponse(0);
        }
    }
}
