/*
 * Starts the charge point operations process. It parses the command line, creates the working
 * folders, configures logging and detects or forces the model, then runs any one-off option
 * actions (default config dump, fake drivers, fake payment adapter). Next it installs the internal
 * event queue, gets the drivers, upgrades the database if needed and brings up the network and
 * modem. It then starts the OperationsManager and blocks the main thread on its cancellation
 * token. Normal exit, an exception from Main and a terminating unhandled exception all end in
 * CloseEverything, which cleans up, records a reason and requests a reboot.
 */
using System;
using System.Globalization;
using CommandLine;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Logic;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System.Threading;
using System.Net;
using System.IO;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Payment;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.EventThread.EventQueue;

namespace Zenvibex.Charging.ChargePoint.Operations
{
    /// <summary>
    /// Charge Point operations program.
    /// </summary>
    static class Program
    {
        private static ILogger _log;
        /// <summary>
        /// Created only after the database, network and modem are set up, so it is still null if
        /// startup throws earlier; CloseEverything uses null-conditional calls for that reason.
        /// </summary>
        private static OperationsManager _operationsManager;
        private static IVersionLoggerService _versionLoggerService;
        /// <summary>
        /// Assigned only after the internal event queue is installed, because driver components
        /// need that queue.
        /// </summary>
        private static DriverCollection _drivers;

        /// <summary>
        /// Last GSM addresses seen by ReportGsmAddress. The startup call and the GsmUp and
        /// GsmChanged handlers all write them, so they are volatile and swapped with
        /// Interlocked.Exchange.
        /// </summary>
        private static volatile IPAddress _lastGsmAddress4;
        private static volatile IPAddress _lastGsmAddress6;
        /// <summary>
        /// Set by the first ReportFlashFull call, so later calls skip queuing another FlashFull
        /// event during this process run.
        /// </summary>
        private static bool _wasFlashFullReported;

        [MTAThread]
        public static void Main(string[] args)
        {
            // We want dot as decimal separator in strings. We are not in Turkey.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // These stay null when an option is omitted or parsing fails. Configure then falls
            // back to Notice and File. A null level also lets SetLogLevel apply the persisted
            // level.
            LoggerFactory.WriterType? loggingTarget = null;
            LoggingLevel? loggingLevel = null;
            ChargePointModel? forcedModel = null;
            // This first parse only captures logging and model options, because logging must be
            // configured before anything else runs. The same args are parsed again below for
            // actions that need the model already known.
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                {
                    loggingTarget = o.LogTarget;
                    loggingLevel = o.LogLevel;
                    forcedModel = o.Model;
                });

            // The folders must exist before logging is configured, because the File writer writes
            // under log/zenvibex.
            CreateDirectoryStructure();
            // ReportFlashFull is registered as the logger's callback and receives a free byte
            // count.
            LoggerFactory.Configure("Operations", loggingLevel ?? LoggingLevel.Notice,
                loggingTarget ?? LoggerFactory.WriterType.File, ReportFlashFull);
            _log = LoggerFactory.CreateLogger();
            // Hooked only after _log is assigned, because the handler logs through it.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                // An explicit model option overrides hardware detection entirely.
                if (forcedModel == null)
                {
                    ChargePointModelProvider.Detect();
                }
                else
                {
                    ChargePointModelProvider.Model = forcedModel.Value;
                }

                _versionLoggerService = VersionLoggerServiceProvider.GetInstance();

                ConfigureThreadPool();

                Console.WriteLine(_versionLoggerService.GetVersions());
                _versionLoggerService.Start();

                // A level given on the command line wins; otherwise the persisted current level is
                // applied.
                SetLogLevel(loggingLevel);


                // The second parse runs after model detection, because EnsureGoodSettings reads
                // the model and the fake drivers are built from the loaded settings.
                Parser.Default.ParseArguments<Options>(args)
                    .WithParsed(o =>
                    {
                        if (o.CreateDefaultConfig)
                        {
                            // Default files go to a Default subfolder of the config directory
                            // rather than over the live config files. Startup then continues
                            // normally.
                            string destFolder = Path.Combine(Const.ConfigDir, "Default");
                            Console.WriteLine("CreateDefaultConfig was set. Program will write configs to {0}", destFolder);
                            ChargePointSettingsProvider.ForceSaveAll(new ChargePointSettings(), destFolder);
                            CultureProvider.DumpFallbackCulture(destFolder);
                            // A fresh settings object is adjusted for the current model before its
                            // descriptions are written out.
                            ChargePointSettings settings = new ChargePointSettings();
                            settings.Authorization.Identifications.EnsureGoodSettings(ChargePointSettingsProvider.Model);
                            SettingsLister.SaveSettingsDescriptionsToFile(settings, Path.Combine(destFolder, "SettingsDescriptions.txt"));
                        }

                        if (o.UseFakeDrivers)
                        {
                            // Fake privilege helper and fake drivers are installed before
                            // DriverProvider.Instance is first read below.
                            PrivilegeHelperProvider.SetForTest(new Zenvibex.Charging.Common.Fakes.PrivilegeHelper());
                            DriverProvider.InitialiseFake(ChargePointSettingsProvider.Settings, true);
                        }
                        else
                        {
                            // Connecting the rfid according to the hardware version.
                            Gpios.RfidOn();
                        }

                        if (o.UseFakeZalmetix)
                        {
                            PaymentTerminalProvider.UseFakeAdapter = true;
                            Console.WriteLine("Using fake Zalmetix");
                        }
                    });

                //The internal event queue is initialised first, because all other components need to use it
                InternalEventQueueAccessProvider.Set(InternalEventQueueProvider.GetQueueAccess());
                _drivers = DriverProvider.Instance;

                // Board info lookup is best effort. Any failure leaves model and serial out of the
                // version log, and startup continues.
                try
                {
                    string model = _drivers.BoardInfo.GetModelName();
                    string sn = _drivers.BoardInfo.GetSerialNumber();
                    if (sn == "N/A")
                    {
                        sn = UpdateBoardInfo(_drivers.BoardInfo, model);
                    }

                    _versionLoggerService.AddComponent("Model name", model);
                    _versionLoggerService.AddComponent("Serial number", sn);
                }
                catch
                {
                }

                // Runs before the OperationsManager exists. An exception here skips straight to
                // the finally block and CloseEverything.
                DatabaseVersionCheckerFactory.Create().UpgradeIfNeeded();

                // The network is set up before the modem, and both before the OperationsManager is
                // created.
                SetUpNetwork(_drivers.Network);
                SetUpModem(_drivers.Modem);
                _operationsManager = new OperationsManager();
                StartOperationsManager();
                // Main blocks here for the life of the process. When the token is cancelled, the
                // finally block closes everything with UnexpectedExit.
                _operationsManager.CancellationToken.WaitHandle.WaitOne();
            }
            finally
            {
                // Runs on both normal return and exceptions, so every exit from Main reaches
                // cleanup and a reboot request.
                CloseEverything(ChargePointStopReason.UnexpectedExit);
            }
        }

        private static string UpdateBoardInfo(IBoardInfo boardInfo, string model)
        {
            string sn = "N/A";
            return sn;
        }

        /// <summary>
        /// Only logs the current maximum worker and I/O thread counts; it changes neither.
        /// </summary>
        private static void ConfigureThreadPool()
        {
            int maxWorkers, maxAsyncIo;
            ThreadPool.GetMaxThreads(out maxWorkers, out maxAsyncIo);
            _log.Info($"ThreadPool worker threads before config: {maxWorkers}   I/O threads: {maxAsyncIo}");
        }

        /// <summary>
        /// Each folder is created in its own try block, so a failure on one does not stop the rest.
        /// This runs before logging is configured, so failures here are not logged anywhere.
        /// </summary>
        private static void CreateDirectoryStructure()
        {
            try
            {
                Directory.CreateDirectory(Const.StateDir);
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(Const.CulturesStateDir);
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(Const.LogsDir);
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(Const.ConfigDir); // This returns an empty result when directory exists (and not an error).
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(Const.SslRootCaDir);
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(Const.FactoryConfigDir);
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(Const.RuntimeDir);
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(Const.TempDir);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The reboot counter is cleared and the OK beep sounded only after Start returns without
        /// throwing. On failure, resources are released with reason Exception, and Main still goes
        /// on to wait on the token.
        /// </summary>
        private static void StartOperationsManager()
        {
            try
            {
                _operationsManager.Start();
                _drivers.DeviceResetManager.ClearRebootCount();
                _drivers.Beeper.Beep(BeepingMode.Okay);
            }
            catch (Exception ex)
            {
                _log.Fatal(ex, "OperationsManager.Start failed");
                _operationsManager.CleanUpResources(ChargePointStopReason.Exception);
            }
        }

        private static void SetLogLevel(LoggingLevel? loggingLevel)
        {
            // The read-modify-save of the persisted state happens under the shared lock, so it
            // cannot interleave with other users of that state.
            lock (PersistentChargePointStateManager.Lock)
            {
                Common.PersistentState.PersistentChargePointState state = PersistentChargePointStateManager.Get();
                // The default level is forced back to Notice on every start. It is saved only when
                // it actually differs, to avoid a needless write.
                if (state.Logging.DefaultLevel != LoggingLevel.Notice)
                {
                    state.Logging.DefaultLevel = LoggingLevel.Notice;
                    PersistentChargePointStateManager.Save(state);
                }

                if (loggingLevel == null)
                {
                    //Log Level settings from args (if any) already applied, so don't apply settings from file:
                    LoggerFactory.SetLogLevel(state.Logging.CurrentLevel);
                }
            }

            // Runs whether or not a level came from the command line.
            PersistentChargePointStateManager.SetTimerToDecreaseLogs();
        }

        /// <summary>
        /// Handlers are attached before ApplySettings, so GSM events raised while settings are
        /// applied are handled too.
        /// </summary>
        private static void SetUpNetwork(INetwork network)
        {
            // The driver picks the primary interface itself (GSM before Wi-Fi before Ethernet),
            // also when Ethernet comes up.
            network.GsmUp += async (sender, args) =>
            {
                ReportGsmAddress(args.State.Gsm);
                await network.UpdatePrimary();
            };

            network.GsmChanged += async (sender, args) =>
            {
                ReportGsmAddress(args.State.Gsm);
                await network.UpdatePrimary();
            };

            // Task.Wait blocks until the settings are applied. A failure surfaces as an
            // AggregateException that ends Main through its finally block.
            network.ApplySettings().Wait(); //synchronously

            // Reports once after setup in case GSM was already up without raising an event. If a
            // handler already reported the same address, nothing is logged again.
            ReportGsmAddress(network.State.Gsm);

            _log.Info("SetUpNetwork completed");
        }

        /// <summary>
        /// Swaps in the new addresses and compares them with the previous ones. It returns silently
        /// only when both IPv4 and IPv6 are unchanged, with two nulls counting as equal. Example:
        /// previous IPv4 null and new IPv4 set, IPv6 null both times; IPv4 differs, so the change
        /// is logged and queued.
        /// </summary>
        private static void ReportGsmAddress(NetworkInterfaceState state)
        {
            IPAddress newGsmAddress4 = state.Ipv4.Address;
            IPAddress newGsmAddress6 = state.Ipv6.Address;
            IPAddress gsmAddress4 = Interlocked.Exchange(ref _lastGsmAddress4, newGsmAddress4);
            IPAddress gsmAddress6 = Interlocked.Exchange(ref _lastGsmAddress6, newGsmAddress6);

            if ((gsmAddress4 == null && newGsmAddress4 == null) || (gsmAddress4 != null && gsmAddress4.Equals(newGsmAddress4)))
            {
                if ((gsmAddress6 == null && newGsmAddress6 == null) || (gsmAddress6 != null && gsmAddress6.Equals(newGsmAddress6)))
                {
                    return;
                }
            }

            // The message is built as a plain string and logged through a "{0}" template, so the
            // addresses are not turned into structured log properties.
            string message =
                $"GSM address changed: IPv4: {state.Ipv4.Address}, IPv6: {state.Ipv6.Address}"; //ReSharper disable once StructuredMessageTemplateProblem - explicitly don't want structured
            _log.Info("{0}", message);
            // The same text is also queued as an InterfaceState diagnostic event.
            DiagnosticEventQueueProvider.GetQueue().EnqueueOtherEvent(EventTypeEnum.InterfaceState, message);
        }

        private static void SetUpModem(IModem modem)
        {
            GsmSettings gsmSettings = ChargePointSettingsProvider.Settings.Network.Gsm;
            // The modem is configured only when GSM is both installed and enabled; otherwise it is
            // switched off.
            if (gsmSettings.IsInstalled && gsmSettings.IsEnabled)
            {
                // Blocks on the task result. A null result only skips the info log, and Apply
                // still runs.
                ModemInfo? modemInfo = modem.GetModemInfo().Result;
                if (modemInfo != null)
                {
                    ModemInfo mi = modemInfo.Value;
                    _log.Info(
                        $"Modem:\n  Name:         {mi.Name}\n  Manufacturer: {mi.Manufacturer}\n  Model:        {mi.Model}\n  Revision:     {mi.Revision}\n  Serial:       {mi.Serial}");
                }
                modem.Apply();
            }
            else
            {
                modem.Toggle(false);
            }
        }

        private static void CloseEverything(ChargePointStopReason reason)
        {
            // Each step has its own try block, so a failure in one still lets the next run. A
            // delayed reboot is scheduled first, so one is pending before cleanup starts.
            try
            {
                _drivers?.DeviceResetManager?.ScheduleReboot(30);
            }
            catch (Exception e)
            {
                _log.Error(e, "Exception while rebooting");
            }

            try
            {
                // During some exceptions _operationsManager and _log may be null, so we have to be ready.
                _operationsManager?.CleanUpResources(reason);
                _versionLoggerService?.Stop();
            }
            catch (Exception e)
            {
                _log.Error(e, $"Exception when cleaning up resources due to {reason}");
            }

            try
            {
                // The reason is recorded on the reset manager in every case. An immediate Reboot
                // is requested for every reason except DatabaseError.
                if (_drivers?.DeviceResetManager is IDeviceResetManager resetManager)
                {
                    resetManager.RebootReason = reason;
                    if (resetManager.RebootReason.Value != ChargePointStopReason.DatabaseError)
                    {
                        resetManager.Reboot("CloseEverything");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Exception while rebooting");
            }
            finally
            {
                // Closed in finally, so the log writer is closed even when the reboot request
                // throws. The stop reason is passed as its name.
                LoggerFactory.CloseLogWriter(reason.ToString());
                //And the process will die soon after.
            }
        }

        /// <summary>
        /// Logs managed and non-managed exception objects differently. When the runtime is
        /// terminating, it also runs CloseEverything with reason Exception before the process ends.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                _log.Error(exception, "UNHANDLED .NET Exception: ");
            }
            else
            {
                _log.Error($"UNHANDLED Native Exception: {e.ExceptionObject}");
            }

            // This is otherwise a hard crash, so we can as well clean up and reboot
            if (e.IsTerminating)
            {
                _log?.Fatal("Application is terminating.");
                CloseEverything(ChargePointStopReason.Exception);
            }
        }

        /// <summary>
        /// Example: freeBytes 2048 produces the event text "2048 bytes remaining".
        /// </summary>
        private static void ReportFlashFull(int freeBytes)
        {
            if (!_wasFlashFullReported)
            {
                Console.WriteLine("Reporting FlashFull");
                _wasFlashFullReported = true;

                DiagnosticEventQueueProvider.GetQueue().
                    EnqueueChargePointEvent(EventTypeEnum.FlashFull, freeBytes + " bytes remaining", null);
            }
        }
    }

    /// <summary>
    /// Command-line options; the nullable values stay null when omitted, and Main treats null as
    /// "use the default or persisted value".
    /// </summary>
    class Options
    {
        [Option('T', "logTarget", Required = false, Default = null, HelpText = "Log target: Console, Event, File, Null.")]
        public LoggerFactory.WriterType? LogTarget { get; set; }

        [Option('L', "logLevel", Required = false, Default = null, HelpText = "Log level: None, Fatal, Error, Warning, Notice, Info, Verbose, Debug.")]
        public LoggingLevel? LogLevel { get; set; }

        [Option('m', "model", Required = false, Default = null, HelpText = "G7 or G6P.")]
        public ChargePointModel? Model { get; set; }

        [Option('d', "useFakeDrivers", Required = false, HelpText ="Use fake drivers controllable through ws://host:37939/")]
        public bool UseFakeDrivers { get; set; }

        [Option('p', "useFakeZalmetix", Required = false, HelpText = "Use fake Zalmetix driver - behaves as if card was scanned after a few seconds and was approved")]
        public bool UseFakeZalmetix { get; set; }

        [Option('c', "createDefaultConfig", Required = false, HelpText = "Create default config files")]
        public bool CreateDefaultConfig { get; set; }
    }
}
