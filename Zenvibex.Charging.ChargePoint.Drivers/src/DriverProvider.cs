/*
 * Builds one shared set of hardware driver objects for the charge point and hands it out through
 * Instance. The first read of Instance builds real drivers from the settings, the internal event
 * queue and the privilege helper, unless InitialiseFake has already stored a set of fakes that
 * share one server object. InitialiseReal creates the connectors controller first, because board
 * info, the reset manager and the watchdog feeder are built around that same object. It then sets
 * up one energy meter for each EVSE in settings, logs the driver and hardware versions, and only
 * then publishes the finished set.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers.Fakes;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.CommonModules.JSonRpc;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// Holds driver instances. 
    /// </summary>
    public class DriverCollection
    {
        /// <summary>
        /// These are plain public fields, filled once by an object initializer when the collection
        /// is built. Consumers such as DeviceResetManager read them through
        /// DriverProvider.Instance.
        /// </summary>
        public IBoardInfo BoardInfo;
        public IBeeper Beeper;
        public IConnectorsController ConnectorsController;
        public IDeviceResetManager DeviceResetManager;
        /// <summary>
        /// Keyed by EvseId. In the real setup every meter is wrapped in CachedEnergyMeter before it
        /// is stored here.
        /// </summary>
        public IDictionary<int, IEnergyMeter> EnergyMeter;
        public IFan Fan;
        public ILightSensor LightSensor;
        public IModem Modem;
        public INetwork Network;
        public INfcRfidReader NfcRfidReader;
        public IPlc Plc;
        public IRfidLed RfidLed;
        public IServiceButton ServiceButton;
        public ITemperatureSensor TemperatureSensor;
        public IWatchdogFeeder WatchdogFeeder;
        public IWifi Wifi;
    }

    /// <summary>
    /// Lazily builds the single shared driver set. Real drivers are created on first access unless
    /// InitialiseFake has already filled it.
    /// </summary>
    public static class DriverProvider
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly object _thisLock = new object();
        /// <summary>
        /// Stays null until Instance builds the real drivers or InitialiseFake stores fakes. After
        /// that it holds the one collection every caller shares.
        /// </summary>
        private static DriverCollection _instance = null;

        public static DriverCollection Instance
        {
            get
            {
                // Double-checked locking: the fast path skips the lock once drivers exist, and the
                // second check inside stops two threads from both building them.
                if (_instance != null)
                {
                    return _instance;
                }
                lock (_thisLock)
                {
                    if (_instance != null)
                    {
                        return _instance;
                    }
                    // These dependencies are fetched inside the lock, so they are resolved only
                    // when drivers are actually about to be built.
                    var settings = ChargePointSettingsProvider.Settings;
                    var internalEventQueue = InternalEventQueueAccessProvider.Get();
                    var privilegeHelper = PrivilegeHelperProvider.Instance;
                    InitialiseReal(settings, internalEventQueue, privilegeHelper);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Populates the DriverProvider.Instance object with fake driver instances.
        /// </summary>
        /// <param name="serve">
        /// If true, starts a websocket server and begins serving fake driver requests.
        /// </param>
        public static void InitialiseFake(ChargePointSettings settings, bool serve)
        {
            // The server object goes to every fake that takes one, so all of them answer through
            // the same server once Serve is called.
            var server = new Server();
            var controllerSettings = ConnectorsControllerSettings.FromChargePointSettings(settings);
            var meters = new EnergyMeterDispatcher(settings.Evses, server);
            // This is a plain assignment without _thisLock, so it replaces whatever collection is
            // present. Fakes are used only if this runs before the first read of Instance, which
            // otherwise builds real drivers.
            _instance = new DriverCollection
            {
                BoardInfo = new Fakes.BoardInfo(server),
                Beeper = new Fakes.Beeper(),
                ConnectorsController = new Fakes.ConnectorsController(controllerSettings, server),
                DeviceResetManager = new Fakes.DeviceResetManager(),
                EnergyMeter = meters.GenerateMeters(),
                Fan = new Fakes.Fan(),
                LightSensor = new Fakes.LightSensor(),
                Modem = new Fakes.Modem(),
                Network = new Fakes.Network(),
                NfcRfidReader = new Fakes.NfcRfidReader(server),
                Plc = new Fakes.Plc(),
                ServiceButton = new Fakes.ServiceButton(server),
                TemperatureSensor = new Fakes.TemperatureSensor(server),
                WatchdogFeeder = new Fakes.WatchdogFeeder(),
                Wifi = new Fakes.Wifi(),
            };

            // With serve false the fake drivers still exist, but Serve is never called on the
            // server.
            if (serve)
            {
                server.Serve();
                _log.Info("Fake drivers initialised, accessible at ws://localhost:37939/");
            }
        }

        /// <summary>
        /// _instance is assigned only at the very end, so other threads never see a half-built
        /// collection. If anything here throws, _instance stays null and the next access tries
        /// again.
        /// </summary>
        private static void InitialiseReal(ChargePointSettings settings, IInternalEventQueueAccess internalEventQueue, IPrivilegeHelper privilegeHelper)
        {
            // The model is passed to RfidLed below.
            var model = ChargePointModelProvider.Model;
            var controllerSettings = ConnectorsControllerSettings.FromChargePointSettings(settings);
            // Built before the collection so the same controller instance can go to BoardInfo,
            // DeviceResetManager and WatchdogFeeder, as well as into the ConnectorsController
            // field.
            var connectorsController = new ConnectorsController(controllerSettings, internalEventQueue);
            var network = new Network(settings.Network);
            var modem = new Modem(privilegeHelper);

            // The configuration is applied before any other driver is constructed around this
            // controller.
            connectorsController.SetConfiguration(controllerSettings);

            var drivers = new DriverCollection
            {
                BoardInfo = new BoardInfo(connectorsController),

                Beeper = new Beeper(privilegeHelper),
                ConnectorsController = connectorsController,
                DeviceResetManager = new DeviceResetManager(connectorsController, privilegeHelper),
                EnergyMeter = new Dictionary<int, IEnergyMeter>(),
                Fan = new Fan(),
                LightSensor = new LightSensor(),
                Modem = modem,
                Network = network,
                NfcRfidReader = new NfcRfidReader(),
                Plc = new Plc(),
                RfidLed = new RfidLed(model, privilegeHelper),
                ServiceButton = new ServiceButton(),
                TemperatureSensor = new TemperatureSensor(),
                WatchdogFeeder = new WatchdogFeeder(connectorsController),
                Wifi = new Wifi(),
            };

            // Computed once and passed to every meter constructor that needs it in the loop below.
            var isInch = ChargePointModelProvider.Model == ChargePointModel.Inch;

            foreach (var evseSettings in settings.Evses)
            {
                //Detect Iskra meters in picocells.
                if (evseSettings.Meter.MeterType == MeterType.Afe)
                {
                    // This probe object is created with true as its third argument. The using
                    // declaration disposes it at the end of this if block, before the real meter
                    // is built below.
                    using var iskraMeter = new IskraEnergyMeter(evseSettings.EvseId,
                        isInch,
                        true);
                    if (iskraMeter.CanGetSerial())
                    {
                        // The shared settings object is changed in place, so the switch below
                        // builds the new meter type and later readers of settings see it too.
                        evseSettings.Meter.MeterType = MeterType.Iskra;
                    }
                }

                IEnergyMeter meter;
                try
                {
                    // An unlisted MeterType throws ArgumentOutOfRangeException, which the catch
                    // handles like a failing constructor. For example, an Afe meter whose
                    // constructor throws is replaced by NullEnergyMeter and also raises an
                    // energy-meter fault.
                    meter = evseSettings.Meter.MeterType switch
                    {
                        MeterType.NotInstalled => new NullEnergyMeter(),
                        MeterType.Afe => new AfeEnergyMeter(evseSettings.EvseId),
                        MeterType.Iskra => new IskraEnergyMeter(evseSettings.EvseId, isInch, false),
                        MeterType.Algodue => new AlgodueEnergyMeter(),
                        _ => throw new ArgumentOutOfRangeException(nameof(evseSettings.Meter.MeterType))
                    };
                }
                catch (Exception e)
                {
                    _log.Error(e, "Error creating {0}. Will use NullEnergyMeter instead.", evseSettings.Meter.MeterType);
                    meter = new NullEnergyMeter();

                    //Raise a fault for this: if we can't communicate at all with the energy meter, something is probably wrong.
                    internalEventQueue.Enqueue(new FaultInternalEvent(FaultFlags.EnergyMeter, true));
                }
                // Every EVSE in settings gets a dictionary entry, so lookups by EvseId in
                // HardResetMeters find a meter.
                drivers.EnergyMeter[evseSettings.EvseId] = new CachedEnergyMeter(meter);
            }

            // These version queries run before _instance is set. If one of them throws, no
            // collection is published.
            _log.Info("ConnectorsController driver version: " + drivers.ConnectorsController.GetDriverVersion());
            _log.Info("ConnectorsController firmware version: " + drivers.ConnectorsController.GetFirmwareVersion());
            _log.Info("ConnectorsController hardware version: " + drivers.ConnectorsController.GetHardwareVersion());

            // Each dictionary entry is deconstructed into its EvseId and the cached meter wrapper.
            foreach (var (id, meter) in drivers.EnergyMeter)
            {
                _log.Info($"EnergyMeter on EVSE {id} ({meter.MeterType}) driver version: {meter.GetDriverVersion()}");
            }

            _log.Info($"Fan hardware version: {drivers.Fan.GetDriverVersion()}");
            _log.Info($"LightSensor hardware version: {drivers.LightSensor.GetDriverVersion()}");
            _log.Info($"Plc hardware version: {drivers.Plc.GetDriverVersion()}");
            _log.Info($"TemperatureSensor hardware version: {drivers.TemperatureSensor.GetDriverVersion()}");

            // Assigned last, after every driver has been built and logged.
            _instance = drivers;
        }
    }
}
