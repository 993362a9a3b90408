/*
 * Tracks the eth0, eth1 and cellular connections through connman on the system D-Bus and steers
 * which service connman ranks first. The constructor subscribes to connman's services-changed
 * signal and seeds state from the current service list. Both paths run UpdateConnectionStates,
 * which refreshes the shared NetworkState under _stateLock, raises the Gsm events and queues
 * UpdatePrimary. UpdatePrimary chooses an interface from the settings and connection flags, and
 * SetPrimary moves that service ahead of the others. ApplySettings powers cellular, sets time
 * servers and re-ranks, while eth0 addressing and DNS are pushed whenever an eth0 service appears.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Drivers.Connman;
using Zenvibex.Charging.ChargePoint.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public class Network : INetwork
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly NetworkSettings _settings;
        /// <summary>
        /// Guards every read and write of _state, which the signal callback and public callers
        /// reach independently.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly IManager _manager;

        /// <summary>
        /// Stays at its default value until the first service list is processed, and also if the
        /// constructor fails.
        /// </summary>
        private NetworkState _state;

        public NetworkState State
        {
            get
            {
                lock (_stateLock)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// GsmUp fires when a cellular service is first seen, GsmDown when its path is removed, and
        /// GsmChanged when its state or addresses change. All three are raised synchronously from
        /// UpdateConnectionStates while _stateLock is held.
        /// </summary>
        public event EventHandler<NetworkEventArgs> GsmUp;

        public event EventHandler GsmDown;

        public event EventHandler<NetworkEventArgs> GsmChanged;

        public Network(NetworkSettings settings)
        {
            try
            {
                _settings = settings;
                _manager = GetManager();
                // The subscription is made before the service list is read, so a change arriving
                // in between still reaches OnServiceChanged. Wait and Result block the constructor
                // until connman answers.
                _manager.WatchServicesChangedAsync(OnServiceChanged, null).Wait();
                var services = _manager.GetServicesAsync().Result;
                // Every current service is passed as changed, with nothing removed. No path is
                // stored yet, so each service falls to the classification branch and becomes eth0,
                // eth1 or cellular state.
                UpdateConnectionStates(services, Array.Empty<ObjectPath>()).Wait();
            }
            catch (Exception e)
            {
                // Failures are only logged, so the object is still built. State stays default, and
                // _manager is unset if creating the proxy failed.
                _log.Error("Cannot read network status from connman: {0}", e.Message);
            }
        }

        /// <summary>
        /// Picks the interface to rank first: cellular when GSM is installed, enabled and
        /// connected; otherwise eth1 when the Wifi settings are installed and enabled and eth1 is
        /// connected; otherwise eth0. For example, with GSM enabled but not connected and eth1
        /// connected, the result is Eth1.
        /// </summary>
        public Task<bool> UpdatePrimary()
        {
            NetworkState state;

            lock (_stateLock)
            {
                state = _state;
            }

            NetworkInterfaceEnum networkInterface;

            if (_settings.Gsm.IsInstalled && _settings.Gsm.IsEnabled && state.Gsm.Connected)
                networkInterface = NetworkInterfaceEnum.Gsm;
            else if (_settings.Wifi.IsInstalled && _settings.Wifi.IsEnabled && state.Eth1.Connected)
                networkInterface = NetworkInterfaceEnum.Eth1;
            else
                networkInterface = NetworkInterfaceEnum.Eth0;

            return SetPrimary(networkInterface);
        }

        /// <summary>
        /// Returns false instead of throwing when creating the clock proxy or writing the property
        /// fails. The server list is logged as JSON first.
        /// </summary>
        public async Task<bool> SetTimeServers(string[] servers)
        {
            try
            {
                var clock = GetClock();
                _log.Info("Setting time servers to: {0}", JsonConvert.SerializeObject(servers));
                await clock.SetPropertyAsync("Timeservers", servers);
                return true;
            }
            catch (Exception e)
            {
                _log.Error(e, "Cannot set time servers");
                return false;
            }
        }

        /// <summary>
        /// Runs the three steps in sequence. An exception from ToggleCellular skips the rest, while
        /// SetTimeServers and UpdatePrimary report failure through bool results that are ignored
        /// here.
        /// </summary>
        public async Task ApplySettings()
        {
            try
            {
                await ToggleCellular(_settings.Gsm.IsEnabled);
                await SetTimeServers(_settings.Timeservers);
                await UpdatePrimary();
            }
            catch (Exception e)
            {
                _log.Error(e, "Cannot apply network settings");
            }
        }

        /// <summary>
        /// It is async void because it is a signal callback that nothing awaits. Its own try/catch
        /// keeps exceptions from escaping.
        /// </summary>
        private async void OnServiceChanged(((ObjectPath, IDictionary<string, object>)[], ObjectPath[]) o)
        {
            try
            {
                var (changed, removed) = o;
                await UpdateConnectionStates(changed, removed);
            }
            catch (Exception e)
            {
                _log.Error(e, "Error in network event handler");
            }
        }

        private async Task UpdateConnectionStates(IEnumerable<(
                ObjectPath,
                IDictionary<string, object>)> changed,
            IEnumerable<ObjectPath> removed)
        {
            // The property dictionaries delivered with the change are not used. Each changed
            // service's full current properties are looked up in this fresh list instead.
            var services = await _manager.GetServicesAsync();

            lock (_stateLock)
            {
                // Each removed path is matched against the stored paths and resets that slot to
                // default, which clears Path and makes Connected false. Paths that match none are
                // ignored.
                foreach (var path in removed)
                {
                    if (path == _state.Eth0.Path)
                    {
                        _state.Eth0 = default;
                        _log.Info("Eth0 down");
                    }
                    else if (path == _state.Eth1.Path)
                    {
                        _state.Eth1 = default;
                        _log.Info("Eth1 down");
                    }
                    else if(path == _state.Gsm.Path)
                    {
                        _state.Gsm = default;
                        _log.Info("Gsm down");
                        GsmDown?.Invoke(this, EventArgs.Empty);
                    }
                }

                foreach (var (path, _) in changed)
                {
                    // A path missing from the fresh list yields the default tuple, so properties
                    // is null.
                    var properties = services.FirstOrDefault(s => s.Item1 == path).Item2;

                    // Known paths are updated in place. Update reports whether state or addresses
                    // changed, and only then is the change logged, with GsmChanged also raised for
                    // cellular.
                    if (path == _state.Eth0.Path)
                    {
                        if (properties != null && _state.Eth0.Update(properties))
                            _log.Verbose("Eth0 changed:\n{0}", _state.Eth0);
                    }
                    else if (path == _state.Eth1.Path)
                    {
                        if (properties != null && _state.Eth1.Update(properties))
                            _log.Verbose("Eth1 changed:\n{0}", _state.Eth1);
                    }
                    else if (path == _state.Gsm.Path)
                    {
                        if (properties != null && _state.Gsm.Update(properties))
                        {
                            _log.Verbose("Gsm changed:\n{0}", _state.Gsm);
                            GsmChanged?.Invoke(this, new NetworkEventArgs(_state));
                        }
                    }
                    else
                    {
                        // An unseen path is classified by its properties. A service classified as
                        // Other is not tracked.
                        switch (GetServiceInterface(properties))
                        {
                            case NetworkInterfaceEnum.Eth0:
                                // Utils.Now is stored as the connection start, which makes
                                // Connected true and feeds the uptime shown by ToString.
                                _state.Eth0 = new NetworkInterfaceState(path, Utils.Now, properties);
                                _log.Info("Eth0 up:\n{0}", _state.Eth0);
                                // The configured eth0 addressing is queued on the thread pool and
                                // not awaited, so its D-Bus calls are not made inside the lock.
                                Task.Run(ApplyEth0Settings);
                                break;
                            case NetworkInterfaceEnum.Eth1:
                                _state.Eth1 = new NetworkInterfaceState(path, Utils.Now,
                                    properties);
                                _log.Info("Eth1 up:\n{0}", _state.Eth1);
                                break;
                            case NetworkInterfaceEnum.Gsm:
                                _state.Gsm = new NetworkInterfaceState(path, Utils.Now, properties);
                                _log.Info("Gsm up:\n{0}", _state.Gsm);
                                GsmUp?.Invoke(this, new NetworkEventArgs(_state));
                                break;
                        }
                    }
                }
            }

            // Re-ranking is queued after the lock is released and is not awaited. UpdatePrimary
            // reads the updated state itself.
            Task.Run(UpdatePrimary);
        }

        /// <summary>
        /// Acts only on the first technology whose Type is cellular, then returns; with no cellular
        /// technology nothing changes. Powered is written only when it differs from the wanted
        /// value or is not a bool.
        /// </summary>
        private async Task ToggleCellular(bool enable)
        {
            _log.Info("{0} cellular technology", enable ? "Enabling" : "Disabling");

            var technologies = await _manager.GetTechnologiesAsync();

            foreach (var (path, properties) in technologies)
            {
                if ((string)properties["Type"] != "cellular")
                    continue;

                var technology = Connection.System.CreateProxy<ITechnology>("net.connman", path);
                var powered = (await technology.GetPropertiesAsync())["Powered"];
                if (!(powered is bool) || (bool)powered != enable)
                    await technology.SetPropertyAsync("Powered", enable);

                return;
            }
        }

        /// <summary>
        /// Returns true whether or not a move was needed, and false only when a connman call
        /// throws.
        /// </summary>
        private async Task<bool> SetPrimary(NetworkInterfaceEnum networkInterface)
        {
            try
            {
                var list = await _manager.GetServicesAsync();

                //move to the beginning of the list the services we are interested in
                ObjectPath? before = null;

                // Walks services in connman's order, remembering the first one that is not of the
                // target kind, and moves the first matching service before it. Example: with the
                // order eth0, cellular and the target Gsm, before becomes eth0, so cellular moves
                // ahead of it. If the target is already first, or absent, nothing moves.
                foreach (var (objectPath, serviceProps) in list)
                {
                    if (GetServiceInterface(serviceProps) == networkInterface)
                    {
                        if (before == null)
                        {
                            //already the first
                            return true;
                        }

                        var service = GetService(objectPath);

                        // GetService logs the failure and returns null when the proxy cannot be
                        // created, which is still reported as success.
                        if (service == null)
                            return true;

                        _log.Verbose("Moving {0} before {1}", service.ObjectPath, before.Value);
                        await service.MoveBeforeAsync(before.Value);
                        return true;
                    }
                    else
                        before = before ?? objectPath;
                }

                return true;
            }
            catch (Exception e)
            {
                _log.Error("Failed to reorder connman services: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Pushes the Lan IP4 settings onto whichever service is currently eth0. Without such a
        /// service there is nothing to configure.
        /// </summary>
        private async Task ApplyEth0Settings()
        {
            try
            {
                var ip4Settings = _settings.Lan.IP4;
                var service = await GetServiceFor(NetworkInterfaceEnum.Eth0);
                if (service == null)
                    return;

                var map = new Dictionary<string, object>();

                // DHCP mode sends only Method dhcp. Manual mode sends method, address, netmask
                // and, when set, gateway together as one IPv4.Configuration dictionary.
                if (ip4Settings.DhcpEnabled)
                {
                    if (!map.TryGetValue("Method", out var method) || !(method is string str) || !(str == "dhcp"))
                    {
                        map["Method"] = "dhcp";

                        await service.SetPropertyAsync("IPv4.Configuration", map);
                    }
                }
                else
                {
                    map["Method"] = "manual";
                    map["Address"] = ip4Settings.Address;
                    map["Netmask"] = ip4Settings.Netmask;

                    if (!string.IsNullOrEmpty(ip4Settings.Gateway))
                        map["Gateway"] = ip4Settings.Gateway;

                    await service.SetPropertyAsync("IPv4.Configuration", map);
                }

                string[] servers;

                // Automatic DNS writes an empty list. Otherwise non-empty entries are kept in the
                // order primary then secondary, so a blank primary with a secondary set sends just
                // the secondary.
                if (ip4Settings.ObtainDnsServerAddressAutomatically)
                    servers = Array.Empty<string>();
                else
                {
                    var hasPrimary = !string.IsNullOrEmpty(ip4Settings.PrimaryDns);
                    var hasSecondary = !string.IsNullOrEmpty(ip4Settings.SecondaryDns);

                    servers = hasPrimary
                        ? hasSecondary
                            ? new[] { ip4Settings.PrimaryDns, ip4Settings.SecondaryDns }
                            : new[] { ip4Settings.PrimaryDns }
                        : hasSecondary
                            ? new[] { ip4Settings.SecondaryDns }
                            : Array.Empty<string>();
                }

                await service.SetPropertyAsync("Nameservers.Configuration", servers);
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to set network on eth0");
            }
        }

        /// <summary>
        /// The manager and clock proxies both use connman's root object on the system bus.
        /// </summary>
        private static IManager GetManager()
        {
            return Connection.System.CreateProxy<IManager>("net.connman", "/");
        }

        private static IService GetService(ObjectPath path)
        {
            try
            {
                return Connection.System.CreateProxy<IService>("net.connman", path);
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to create proxy for service {0}", path);
                return null;
            }
        }

        private static IClock GetClock()
        {
            return Connection.System.CreateProxy<IClock>("net.connman", "/");
        }

        /// <summary>
        /// Returns the proxy for the first listed service of the wanted kind, or null when none
        /// exists or the proxy cannot be created.
        /// </summary>
        private async Task<IService> GetServiceFor(NetworkInterfaceEnum networkInterface)
        {
            var list = await _manager.GetServicesAsync();

            foreach (var (objectPath, serviceProps) in list)
            {
                if (GetServiceInterface(serviceProps) == networkInterface)
                    return GetService(objectPath);
            }

            return null;
        }

        /// <summary>
        /// Ethernet services are told apart only by Ethernet.Interface: eth0 and eth1 map to their
        /// values, and any other name or a missing key gives Other. Cellular needs no further
        /// check, and a missing or non-string Type gives Other.
        /// </summary>
        private static NetworkInterfaceEnum GetServiceInterface(IDictionary<string, object> serviceProps)
        {
            serviceProps.TryGetValue("Type", out var obj);
            var type = obj as string;

            if (type != null)
            {
                switch (type)
                {
                    case "ethernet":
                        if (serviceProps.TryGetValue("Ethernet", out obj))
                        {
                            if (((IDictionary<string, object>)obj).TryGetValue("Interface", out obj))
                            {
                                switch (obj as string)
                                {
                                    case "eth0":
                                        return NetworkInterfaceEnum.Eth0;
                                    case "eth1":
                                        return NetworkInterfaceEnum.Eth1;
                                }
                            }
                        }
                        break;

                    case "cellular":
                        return NetworkInterfaceEnum.Gsm;
                }
            }
            return NetworkInterfaceEnum.Other;
        }
    }
}
