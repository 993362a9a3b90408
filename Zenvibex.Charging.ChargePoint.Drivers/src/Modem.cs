/*
 * Drives a cellular modem through the oFono service on the D-Bus system bus. The query and control
 * methods catch every exception and report failure as false or null. Configuration runs on two
 * repeating timers that share one semaphore, so only one handler works at a time and a tick that
 * finds it taken is dropped. The apply timer powers the modem, allows roaming and keeps a single
 * matching internet context, then hands over to the check timer, which activates that context
 * while the network is registered or roaming. Exceptions in either handler, and some failed
 * states, call Reset, which stops both timers, restarts oFono, waits, and starts the apply timer
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Drivers.Ofono;
using Zenvibex.Charging.ChargePoint.Settings;
using Tmds.DBus;
using Timer = System.Timers.Timer;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// The constructor only wires the timer handlers; nothing runs until Apply or a successful
    /// UnlockPin enables the apply timer.
    /// </summary>
    public class Modem : IModem
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Period in milliseconds of the apply timer, also used as the check timer's short first
        /// period right after settings succeed, so the first activation attempt comes about 5 s
        /// later.
        /// </summary>
        private const int ApplySettingsInterval = 5000;
        /// <summary>
        /// Steady period in milliseconds of the check timer, restored after every activation
        /// attempt that does not end in a reset.
        /// </summary>
        private const int CheckContextInterval = 60000;

        private readonly IPrivilegeHelper _privilegeHelper;
        /// <summary>
        /// Taken by both timer handlers with a zero timeout, so a tick that arrives while the other
        /// handler, or an earlier run of the same one, still holds it returns at once instead of
        /// queuing.
        /// </summary>
        private readonly SemaphoreSlim _applySettingsSemaphore = new SemaphoreSlim(1);
        private readonly Timer _applySettingsTimer = new Timer(ApplySettingsInterval);
        private readonly Timer _checkContextTimer = new Timer(CheckContextInterval);

        /// <summary>
        /// Context chosen by the last successful apply; the check handler only acts on this value,
        /// and it is cleared at the start of each apply.
        /// </summary>
        private IConnectionContext? _activeContext;

        public Modem(IPrivilegeHelper privilegeHelper)
        {
            _privilegeHelper = privilegeHelper;

            // Timers start disabled; AutoReset keeps each one ticking until code sets Enabled to
            // false.
            _applySettingsTimer.AutoReset = true;
            _applySettingsTimer.Elapsed += OnApplySettings;
            _checkContextTimer.AutoReset = true;
            _checkContextTimer.Elapsed += OnCheckContext;
        }

        /// <summary>
        /// Sets Powered to the requested value and, only when enabling, also sets Online; disabling
        /// leaves Online as it was. Returns false when no modem is found or a D-Bus call throws.
        /// </summary>
        public async Task<bool> Toggle(bool enable)
        {
            try
            {
                Ofono.IModem? modem = await GetModem();
                if (modem == null)
                {
                    return false;
                }

                await modem.SetPropertyAsync("Powered", enable);
                if (enable)
                {
                    await modem.SetPropertyAsync("Online", true);
                }

                return true;
            }
            catch (Exception e)
            {
                _log.Error("Failed to toggle modem: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fails with false if the modem has no SIM manager interface yet. After a successful
        /// unlock, oFono is restarted and the apply timer started, so the whole configuration runs
        /// again on the next 5 s tick.
        /// </summary>
        public async Task<bool> UnlockPin(string type, string pin)
        {
            try
            {
                Ofono.IModem? modem = await GetModem();
                if (modem == null)
                {
                    return false;
                }

                var simManager = await GetModemInterface<ISimManager>(modem);
                if (simManager == null)
                {
                    return false;
                }

                await simManager.UnlockPinAsync(type, pin);

                _privilegeHelper.Restart(SystemServiceEnum.Ofono);
                _applySettingsTimer.Enabled = true;
                return true;
            }
            catch (Exception e)
            {
                _log.Error("Failed to unlock modem with PIN: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the modem properties once and parses them; a missing Powered or Online key makes
        /// ParseModemInfo throw, which is logged and turned into null here.
        /// </summary>
        public async Task<ModemInfo?> GetModemInfo()
        {
            try
            {
                Ofono.IModem? modem = await GetModem();
                if (modem == null)
                {
                    return null;
                }

                IDictionary<string, object> modemProps = await modem.GetPropertiesAsync();
                return ParseModemInfo(modemProps);
            }
            catch (Exception e)
            {
                _log.Error("Failed to read SIM card info: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no modem, no SIM manager interface, or any read error.
        /// OnCheckContext treats every one of these nulls as a reason to restart oFono.
        /// </summary>
        public async Task<SimInfo?> GetSimInfo()
        {
            try
            {
                Ofono.IModem? modem = await GetModem();
                if (modem == null)
                {
                    return null;
                }

                var simManager = await GetModemInterface<ISimManager>(modem);
                if (simManager == null)
                {
                    return null;
                }

                IDictionary<string, object> simProps = await simManager.GetPropertiesAsync();
                return ParseSimInfo(simProps);
            }
            catch (Exception e)
            {
                _log.Error("Failed to read SIM card info: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no modem, the network registration interface is not exposed
        /// yet, or parsing throws because Name or Status is missing.
        /// </summary>
        public async Task<MobileRegistration?> GetRegistration()
        {
            try
            {
                Ofono.IModem? modem = await GetModem();
                if (modem == null)
                {
                    return null;
                }

                var registration = await GetModemInterface<INetworkRegistration>(modem);
                if (registration == null)
                {
                    return null;
                }

                IDictionary<string, object> registrationProps = await registration.GetPropertiesAsync();
                return ReadRegistration(registrationProps);
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to read mobile network registration");
                return null;
            }
        }

        /// <summary>
        /// Only enables the apply timer, so the returned task is already complete and the work
        /// starts on the first tick about 5 s later; the caller learns nothing about its outcome.
        /// </summary>
        public Task Apply()
        {
            try
            {
                _applySettingsTimer.Enabled = true;
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to apply modem settings");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Check timer handler. It restarts oFono when the SIM can't be read. It does nothing
        /// unless the network is registered or roaming and a context was selected. Otherwise it
        /// activates that context when its Active property is not true.
        /// </summary>
        private async void OnCheckContext(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            // Skip this tick while the apply handler or another check is running.
            if (!(await _applySettingsSemaphore.WaitAsync(0)))
            {
                return;
            }

            try
            {
                SimInfo? simInfo = await GetSimInfo();
                if (simInfo == null)
                {
                    await Reset();
                    return;
                }

                Ofono.IModem? modem = await GetModem();
                if (modem == null)
                {
                    return;
                }

                var registration = await GetModemInterface<INetworkRegistration>(modem);
                if (registration == null)
                {
                    return;
                }

                IDictionary<string, object> registrationProps = await registration.GetPropertiesAsync();
                MobileRegistration mobileRegistration = ReadRegistration(registrationProps);

                // Searching, denied, unregistered and unknown states leave the context alone until
                // a later tick.
                switch (mobileRegistration.Status)
                {
                    case MobileRegistrationStatus.Registered:
                    case MobileRegistrationStatus.Roaming:
                        break;

                    default:
                        return;
                }

                // Copied to a local because the apply handler may clear the field between ticks.
                IConnectionContext? context = _activeContext;
                if (context == null)
                {
                    return;
                }

                IDictionary<string, object> contextProps = await context.GetPropertiesAsync();
                // A context without an Active property is left for the next tick.
                if (!contextProps.TryGetValue("Active", out object activeObject))
                {
                    return;
                }

                // Any value other than boolean true counts as inactive and leads to an activation
                // attempt.
                if (activeObject is bool && (bool) activeObject)
                {
                    return;
                }

                var restartModem = false;
                try
                {
                    _log.Info("Activating context {0}", context.ObjectPath);
                    await context.SetPropertyAsync("Active", true);
                }
                catch (Exception e)
                {
                    _log.Warn("Failed to activate context {0}: {1}", context.ObjectPath, e.Message);
                    // A failure whose message starts with the not-attached error name is treated
                    // as transient: no reset, and the interval goes back to 60 s. Every other
                    // activation error restarts oFono.
                    restartModem = !e.Message.StartsWith("org.ofono.Error.NotAttached");
                }

                if (restartModem)
                {
                    await Reset();
                }
                else
                {
                    // Also reached after a successful activation, which turns the 5 s first check
                    // into the steady 60 s period.
                    _checkContextTimer.Interval = CheckContextInterval;
                }
            }
            catch (Exception e)
            {
                _log.Warn(e, "Failed to check if context is active");
                await Reset();
            }
            finally
            {
                // Because Reset is awaited inside the try, the semaphore stays held through its 30
                // s wait and is released only after Reset has enabled the apply timer again.
                _applySettingsSemaphore.Release();
            }
        }

        /// <summary>
        /// Apply timer handler, repeated every 5 s until it succeeds or finds no SIM. It reads the
        /// GSM settings, finds the modem, checks the SIM, powers the modem and sets it online,
        /// allows roaming and ensures one context. Then it swaps the apply timer for the check
        /// timer.
        /// </summary>
        private async void OnApplySettings(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            if (!await _applySettingsSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                _log.Verbose("Applying modem settings");
                // Cleared first so the check handler has nothing to activate while a new context
                // is chosen, or after this attempt fails.
                _activeContext = null;

                GsmSettings gsmSettings = ChargePointSettingsProvider.Settings.Network.Gsm;
                if (!gsmSettings.IsEnabled)
                {
                    // The timer stays enabled, so with GSM disabled every tick returns here.
                    return;
                }

                Ofono.IModem? modem = await GetModem();
                if (modem == null)
                {
                    _log.Warn("No modem found, cannot apply GSM settings");
                    return;
                }

                bool? simIsPresent = await IsSimPresent(modem);
                // Unknown SIM state, meaning no SIM manager interface yet or no Present property,
                // retries on the next tick.
                if (simIsPresent == null)
                {
                    return;
                }

                if (!simIsPresent.Value)
                {
                    _log.Warn("SIM card not present, giving up");
                    // A definite absence stops retrying until Apply, UnlockPin or Reset enables
                    // the timer again.
                    _applySettingsTimer.Enabled = false;
                    return;
                }

                await ActivateModem(modem);

                var connectionManager = await GetModemInterface<IConnectionManager>(modem);
                // The connection manager interface can show up later; the timer stays on and the
                // next tick retries.
                if (connectionManager == null)
                {
                    _log.Verbose("ConnectionManager unavailable");
                    return;
                }

                await EnableRoaming(connectionManager);

                IConnectionContext? context = await EnsureContext(connectionManager, gsmSettings);
                if (context == null)
                {
                    return;
                }

                _activeContext = context;
                // The check timer starts on the short period so the first activation follows soon
                // after; OnCheckContext lengthens it.
                _checkContextTimer.Interval = ApplySettingsInterval;
                _checkContextTimer.Enabled = true;
                // The only place where a successful apply stops its own timer.
                _applySettingsTimer.Enabled = false;
                _log.Info("Modem settings successfully applied");
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to apply modem settings");
                // Any exception in the steps above, including a partly created context, restarts
                // oFono and later reruns the whole apply.
                await Reset();
            }
            finally
            {
                _applySettingsSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns null when presence can't be determined. Otherwise it returns true only for a
        /// boolean true Present value, and false for false or any non-boolean value.
        /// </summary>
        private static async Task<bool?> IsSimPresent(Ofono.IModem modem)
        {
            var simManager = await GetModemInterface<ISimManager>(modem);
            if (simManager == null)
            {
                return null;
            }

            IDictionary<string, object> simProps = await simManager.GetPropertiesAsync();
            if (!simProps.TryGetValue("Present", out object presentObject))
            {
                return null;
            }

            return presentObject is bool && (bool) presentObject;
        }

        /// <summary>
        /// Reads the properties once and writes Powered, then Online, only when each is missing,
        /// not a boolean, or false, so a modem that is already powered and online gets no writes.
        /// </summary>
        private static async Task ActivateModem(Ofono.IModem modem)
        {
            IDictionary<string, object> props = await modem.GetPropertiesAsync();

            if (!props.TryGetValue("Powered", out object poweredObject) || !(poweredObject is bool) || !((bool)poweredObject))
            {
                _log.Debug("Powering modem");
                await modem.SetPropertyAsync("Powered", true);
            }

            if (!props.TryGetValue("Online", out object onlineObject) || !(onlineObject is bool) || !((bool)onlineObject))
            {
                _log.Debug("Setting modem online");
                await modem.SetPropertyAsync("Online", true);
            }
        }

        /// <summary>
        /// Same pattern as ActivateModem: RoamingAllowed is written only when it is missing, not a
        /// boolean, or false.
        /// </summary>
        private static async Task EnableRoaming(IConnectionManager connectionManager)
        {
            IDictionary<string, object> connectionProps = await connectionManager.GetPropertiesAsync();
            if (!connectionProps.TryGetValue("RoamingAllowed", out object roamingObject) || !(roamingObject is bool) || !((bool)roamingObject))
            {
                _log.Debug("Enabling roaming");
                await connectionManager.SetPropertyAsync("RoamingAllowed", true);
            }
        }

        /// <summary>
        /// Keeps at most one context. The first internet context that matches the settings
        /// survives, every other listed context is removed, and a new internet context with the
        /// configured APN and credentials is created when none matched.
        /// </summary>
        private static async Task<IConnectionContext?> EnsureContext(IConnectionManager connectionManager, GsmSettings settings)
        {
            (ObjectPath, IDictionary<string, object>)[] contexts =
                await connectionManager.GetContextsAsync();
            IConnectionContext? internetContext = SelectInternetContext(contexts, settings);

            // Removal works on the list fetched above and runs before creation, so a context
            // created below is never removed here. With no match, the path is null and every
            // listed context is removed.
            await RemoveUnsuitableContexts(contexts, internetContext?.ObjectPath, connectionManager);

            if (internetContext == null)
            {
                internetContext = await CreateInternetContext(settings, connectionManager);
            }

            _log.Debug("Selected context {0}", internetContext.ObjectPath);
            return internetContext;
        }

        /// <summary>
        /// Returns the first internet context that fits the settings, or null. With no APN
        /// configured, the first internet context that is currently active is taken whatever its
        /// credentials. With an APN, all three of APN, username and password must equal the
        /// settings. For example, a context with the right APN but another username does not match,
        /// and EnsureContext then replaces it.
        /// </summary>
        private static IConnectionContext? SelectInternetContext(
            IEnumerable<(ObjectPath, IDictionary<string, object>)> contexts,
            GsmSettings settings)
        {
            foreach ((ObjectPath path, IDictionary<string, object> props) in contexts)
            {
                // Type, Active and the credential keys are read through the indexer with casts, so
                // each listed context must carry them as strings or booleans, or this throws into
                // the apply handler.
                if ((string)props["Type"] != "internet")
                {
                    continue;
                }

                if (string.IsNullOrEmpty(settings.Apn))
                {
                    if (!(bool)props["Active"])
                    {
                        continue;
                    }

                    return GetContext(path);
                }

                (string apn, string user, string pass) = ((string)props["AccessPointName"],
                    (string)props["Username"],
                    (string)props["Password"]);

                if (apn == settings.Apn && user == settings.UserName && pass == settings.Password)
                {
                    return GetContext(path);
                }
            }

            return null;
        }

        /// <summary>
        /// Removes every listed context whose path differs from the kept one. A failed removal is
        /// logged and the loop goes on, so one context that can't be removed does not block the
        /// rest.
        /// </summary>
        private static async Task RemoveUnsuitableContexts(
            IEnumerable<(ObjectPath, IDictionary<string, object>)> contexts,
            ObjectPath? internetContextPath,
            IConnectionManager connectionManager)
        {
            foreach ((ObjectPath path, _) in contexts)
            {
                if (path == internetContextPath)
                {
                    continue;
                }

                try
                {
                    await connectionManager.RemoveContextAsync(path);
                }
                catch (Exception e)
                {
                    _log.Warn("Failed to remove unsuitable context {0}: {1}", path, e.Message);
                }
            }
        }

        /// <summary>
        /// Adds an internet-type context, then writes APN, username and password one property at a
        /// time. A failure after the add throws to the apply handler, which resets, and the next
        /// EnsureContext removes the partly set context because its credentials don't match.
        /// </summary>
        private static async Task<IConnectionContext> CreateInternetContext(GsmSettings settings,
            IConnectionManager connectionManager)
        {
            ObjectPath path = await connectionManager.AddContextAsync("internet");
            IConnectionContext internetContext = GetContext(path);
            await internetContext.SetPropertyAsync("AccessPointName", settings.Apn);
            await internetContext.SetPropertyAsync("Username", settings.UserName);
            await internetContext.SetPropertyAsync("Password", settings.Password);
            _log.Info("Created context {0}", internetContext.ObjectPath);
            return internetContext;
        }

        /// <summary>
        /// Stops both timers first so neither handler starts while oFono restarts, and only logs a
        /// failed restart. After a fixed 30 s wait only the apply timer is enabled again. The check
        /// timer comes back only through a later successful apply.
        /// </summary>
        private async Task Reset()
        {
            _applySettingsTimer.Enabled = false;
            _checkContextTimer.Enabled = false;

            try
            {
                _privilegeHelper.Restart(SystemServiceEnum.Ofono);
            }
            catch (Exception e)
            {
                _log.Warn("Failed to restart ofono: {0}", e.Message);
            }

            await Task.Delay(30000);
            _applySettingsTimer.Enabled = true;
        }

        private static IManager GetManager()
        {
            return Connection.System.CreateProxy<IManager>("org.ofono", ObjectPath.Root);
        }

        /// <summary>
        /// Prefers the first modem whose SystemPath contains "usb" and falls back to the first
        /// modem listed. With no modems it returns null. Example: modem A without "usb" in its
        /// path, then modem B with it, gives B; with only A listed, A is returned.
        /// </summary>
        private static async Task<Ofono.IModem?> GetModem()
        {
            (ObjectPath, IDictionary<string, object>)[] availableModems = await GetManager().GetModemsAsync();
            if (!availableModems.Any())
            {
                return null;
            }

            ObjectPath usableModemPath = availableModems[0].Item1;
            foreach ((ObjectPath modemPath, IDictionary<string, object> props) in
                availableModems)
            {
                // A non-string SystemPath is skipped, but a missing SystemPath key throws from the
                // indexer.
                if (!(props["SystemPath"] is string systemPath) || !systemPath.Contains("usb"))
                {
                    continue;
                }

                usableModemPath = modemPath;
                break;
            }

            return Connection.System.CreateProxy<Ofono.IModem>("org.ofono", usableModemPath);
        }

        /// <summary>
        /// Gets T's D-Bus interface name from its DBusInterface attribute. It returns a proxy on
        /// the modem's own object path only when that name is in the modem's current Interfaces
        /// list, so callers get null until oFono exposes the interface. A type without the
        /// attribute throws ArgumentException.
        /// </summary>
        private static async Task<T?> GetModemInterface<T>(Ofono.IModem modem)
            where T : class, IDBusObject
        {
            if (modem == null)
            {
                return null;
            }

            var dbusAttribute = typeof(T).GetCustomAttributes(typeof(DBusInterfaceAttribute), false)
                .FirstOrDefault() as DBusInterfaceAttribute;
            if (dbusAttribute == null)
            {
                throw new ArgumentException(
                    "Non-DBus interface passed as generic argument to GetModemInterface");
            }

            IDictionary<string, object> modemProps = await modem.GetPropertiesAsync();
            return ((string[]) modemProps["Interfaces"]).Contains(dbusAttribute.Name)
                ? Connection.System.CreateProxy<T>("org.ofono", modem.ObjectPath)
                : null;
        }

        private static IConnectionContext GetContext(ObjectPath path)
        {
            return Connection.System.CreateProxy<IConnectionContext>("org.ofono", path);
        }

        /// <summary>
        /// Powered and Online must be present as booleans, or this throws. The descriptive string
        /// fields are copied only when present and otherwise keep their defaults.
        /// </summary>
        private static ModemInfo ParseModemInfo(IDictionary<string, object> modemProps)
        {
            var meta = new ModemInfo
            {
                Powered = (bool)modemProps["Powered"],
                Online = (bool)modemProps["Online"]
            };

            if (modemProps.TryGetValue("Name", out object name))
            {
                meta.Name = (string)name;
            }

            if (modemProps.TryGetValue("Manufacturer", out object manufacturer))
            {
                meta.Manufacturer = (string)manufacturer;
            }

            if (modemProps.TryGetValue("Model", out object model))
            {
                meta.Model = (string)model;
            }

            if (modemProps.TryGetValue("Revision", out object revision))
            {
                meta.Revision = (string)revision;
            }

            if (modemProps.TryGetValue("Serial", out object serial))
            {
                meta.Serial = (string)serial;
            }

            return meta;
        }

        /// <summary>
        /// Only Present is required. The subscriber identity, card identifier, country and network
        /// codes and the PIN-required value are copied when present.
        /// </summary>
        private static SimInfo ParseSimInfo(IDictionary<string, object> simProps)
        {
            var meta = new SimInfo
            {
                Present = (bool)simProps["Present"],
            };

            if (simProps.TryGetValue("SubscriberIdentity", out object subscriberIdentity))
            {
                meta.Imsi = (string)subscriberIdentity;
            }

            if (simProps.TryGetValue("CardIdentifier", out object iccid))
            {
                meta.Iccid = (string)iccid;
            }

            if (simProps.TryGetValue("MobileCountryCode", out object countryCode))
            {
                meta.CountryCode = (string)countryCode;
            }

            if (simProps.TryGetValue("MobileNetworkCode", out object networkCode))
            {
                meta.NetworkCode = (string)networkCode;
            }

            if (simProps.TryGetValue("PinRequired", out object pinRequired))
            {
                meta.PinRequired = (string)pinRequired;
            }

            return meta;
        }

        /// <summary>
        /// Name and Status are required strings. Status maps onto the enum, and any string outside
        /// the five listed becomes Unknown; for example "roaming" gives Roaming and "foo" gives
        /// Unknown. Only Registered and Roaming let OnCheckContext go on to activation.
        /// </summary>
        private static MobileRegistration ReadRegistration(IDictionary<string, object> registrationProps)
        {
            var registration = new MobileRegistration
            {
                Name = (string)registrationProps["Name"],
                Status = ((string)registrationProps["Status"]) switch
                {
                    "unregistered" => MobileRegistrationStatus.Unregistered,
                    "registered" => MobileRegistrationStatus.Registered,
                    "searching" => MobileRegistrationStatus.Searching,
                    "denied" => MobileRegistrationStatus.Denied,
                    "roaming" => MobileRegistrationStatus.Roaming,
                    _ => MobileRegistrationStatus.Unknown
                }
            };

            if (registrationProps.TryGetValue("MobileCountryCode", out object mobileCountryCode))
            {
                registration.CountryCode = (string)mobileCountryCode;
            }

            if (registrationProps.TryGetValue("MobileNetworkCode", out object networkCode))
            {
                registration.NetworkCode = (string)networkCode;
            }

            if (registrationProps.TryGetValue("Technology", out object technology))
            {
                registration.Technology = (string)technology;
            }

            if (registrationProps.TryGetValue("Strength", out object strength))
            {
                // Strength is cast to byte and stored negated, so a reported 70 becomes -70.
                registration.Strength = -(byte)strength;
            }

            return registration;
        }
    }
}
