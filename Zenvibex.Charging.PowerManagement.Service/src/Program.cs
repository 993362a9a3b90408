/*
 * Starts the power management service by parsing command-line options, configuring logging,
 * optionally writing default config files and upgrading the database. It then builds the
 * repositories and the logic, communication and load-guard objects around one settings instance,
 * one History log and one ClusterStatusManager. The services start in dependency order, and the
 * thread blocks in commService.WaitShutdown. After that the services are stopped in reverse order.
 * SetLogLevel reconciles the command-line log level with the persisted power management state.
 */
using CommandLine;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.LoadGuard;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.PowerManagement.Comm;
using Zenvibex.Charging.PowerManagement.Common;
using Zenvibex.Charging.PowerManagement.DAL;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;
using Zenvibex.Charging.PowerManagement.Logic;
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;

namespace Zenvibex.Charging.PowerManagement.Service
{
	class Options
	{
		/// <summary>
		/// Nullable so that an absent option stays null, and Main then falls back to
		/// WriterType.File.
		/// </summary>
		[Option('T', "logTarget", Default = null, HelpText = "Print logs to console instead of file")]
		public LoggerFactory.WriterType?  LogTarget { get; set; }
		/// <summary>
		/// Null means no level was given, so startup logs at Info and SetLogLevel later applies the
		/// persisted current level.
		/// </summary>
		[Option('L', "logLevel", Default = null, HelpText = "Logging level")]
		public LoggingLevel? LogLevel { get; set; }
		[Option('c', "createDefaultConfig",HelpText = "Create default config files")]
		public bool CreateDefaultConfig { get; set; }
	}

	static class Program
	{
		/// <summary>
		/// Assigned once in Main, right after LoggerFactory.Configure, so nothing may log through
		/// it before that point.
		/// </summary>
		private static ILogger _log;
		
		static void Main(string[] args)
		{
			// Makes number and date formatting on this thread independent of the host locale.
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            LoggingLevel? loggingLevel = null;
            LoggerFactory.WriterType? loggingTarget = null;

			// If parsing fails, neither WithParsed callback runs, so the service continues with
			// Info and File logging and writes no default config.
			ParserResult<Options> parserResult = Parser.Default.ParseArguments<Options>(args);
			parserResult.WithParsed(o =>
			{
                loggingTarget = o.LogTarget;
                loggingLevel = o.LogLevel;
			});
			// Configure must run before CreateLogger; with no options this becomes
			// ("PowerManagement", Info, File).
			LoggerFactory.Configure("PowerManagement", loggingLevel ?? LoggingLevel.Info, loggingTarget ?? LoggerFactory.WriterType.File);
			_log = LoggerFactory.CreateLogger();
			
			//Write versions
			IVersionLoggerService versionLoggerService = VersionLoggerServiceProvider.GetInstance();
			Console.WriteLine(versionLoggerService.GetVersions());
			versionLoggerService.Start();

			try
			{
				// An exception while writing the default configs is only logged, and startup
				// carries on.
				parserResult.WithParsed(o =>
				{
					if (o.CreateDefaultConfig)
					{
						// Relative path, so it resolves against the working directory as
						// config/zenvibex/Default.
						string defaultConfigDir = Path.Combine("config/zenvibex", "Default");
						Console.WriteLine("CreateDefaultConfig was set. Program will write configs to {0}", defaultConfigDir);
						// Saves a freshly constructed settings object, not the currently loaded
						// settings.
						PowerManagementSettingsProvider.ForceSaveAll(new PowerManagementSettings(), defaultConfigDir);
					}
				});
			}
			catch (Exception e)
			{
				_log.Error(e, "");
			}

			// Runs before any repository below is created.
			IDatabaseVersionChecker dbVersionChecker = DatabaseVersionCheckerFactory.Create();
			dbVersionChecker.UpgradeIfNeeded();

			// Runs after the database upgrade, and only changes the active level when no -L option
			// was given.
			SetLogLevel(loggingLevel);

			// The using block disposes the Modbus server on every exit path, including the early
			// return when the communicator cannot be created.
			using (IModbusServer modbusServer = ModbusServerProvider.GetInstance())
			{
			    var settings =                PowerManagementSettingsProvider.Settings;
				var clusterChargingSessionRepository = ClusterChargingSessionRepositoryFactory.Create();
				var clusterEnergyConsumptionRepository = ClusterEnergyConsumptionRepositoryFactory.Create();
				var clusterPowerRepository = ClusterPowerRepositoryFactory.Create();
				var historyRepository = HistoryRepositoryFactory.Create();
				var fixedEnergyTariffRepository = FixedEnergyTariffRepositoryFactory.Create();
				var sessionDurationRepository = SessionDurationRepositoryFactory.Create();

				// This single History instance is shared by the cluster status manager, the
				// scheduler and the database service.
				var historyMeasurementLog = new History(settings.Time, historyRepository);

				var clusterStatusManager = new ClusterStatusManager(settings, historyMeasurementLog);
				var priceResampler = new PriceResampler(fixedEnergyTariffRepository, settings);
				LoadGuardSettings loadGuardSettings = settings.BuildingPowerSupplyLimits.LoadGuard;
				
				var scheduler = new SchedulerService(clusterStatusManager,
					                                         settings.Solver.Type,
					                                         historyMeasurementLog,
					                                         priceResampler, modbusServer);

				using (var databaseService = new DatabaseService(clusterChargingSessionRepository,
					                                                  clusterEnergyConsumptionRepository,
					                                                  clusterPowerRepository,
					                                                  historyRepository,
					                                                 historyMeasurementLog,
					                                                  clusterStatusManager))
				{
					IPMCommunicator pmCommunicator;
					// A SocketException is taken to mean another instance holds the communicator's
					// socket, so Main returns and the enclosing using blocks dispose the database
					// service and the Modbus server.
					try
					{
						pmCommunicator = PMCommunicatorProvider.GetInstance();
					}
					catch (SocketException e)
					{
						_log.Error(e, "Cannot create PMCommunicator (another PM instance running?)");
						return;
					}

					var departurePredictor = new DeparturePredictor(sessionDurationRepository);
					
					var converter = new LoadGuardMessageConverter();
					// Listens for UDP on the configured port and decodes messages through the
					// converter for the Loadguard.
					var udtFramework = new UdpFramework(loadGuardSettings.ListenerPort,
						converter);

					var loadGuard = new Zenvibex.Charging.Common.LoadGuard.Loadguard(loadGuardSettings.LoadGuardSerial, 
						loadGuardSettings.ChargePointSerial,
						udtFramework);

					CommService commService = new CommService(clusterStatusManager, loadGuard,
						                       modbusServer, pmCommunicator,
						                        clusterChargingSessionRepository, clusterEnergyConsumptionRepository,
						                        clusterPowerRepository, 
						                        fixedEnergyTariffRepository, departurePredictor);

					// The database, Modbus and communicator services start before the load guard
					// and comm service that use them.
					databaseService.Start();
					modbusServer.Start();
					pmCommunicator.Start();
					loadGuard.Start();
					commService.Start();
					// The scheduler starts only for an enabled cluster, although Stop below is
					// called either way.
					if (settings.Cluster.IsEnabled)
					{
						scheduler.Start();
					}

					// Blocks the main thread until the comm service signals shutdown.
					commService.WaitShutdown();

					// Stops the services in the reverse of their start order.
					scheduler.Stop();
					commService.Stop();
					loadGuard.Stop();
					pmCommunicator.Stop();
					modbusServer.Stop();
					databaseService.Stop();
					versionLoggerService.Stop();
				}
			}
		}

		/// <summary>
		/// Resets the persisted default level to Info, and applies the persisted current level only
		/// when no command-line level was given.
		/// </summary>
		private static void SetLogLevel(LoggingLevel? loggingLevel)
		{
            LoggingLevel actualLevel = LoggingLevel.Info;
			
            // Power Management should always start with default log level
            lock ( PersistentPowerManagementStateManager.Lock )
            {
                var states = PersistentPowerManagementStateManager.Get();

                // Saves only when the stored default differs, so an unchanged state causes no
                // write.
                if ( states.Logging.DefaultLevel != actualLevel )
                {
                    states.Logging.DefaultLevel = actualLevel;
                    
                    PersistentPowerManagementStateManager.Save(states);
                }

                // An explicit command-line level takes priority over the persisted current level.
                if ( loggingLevel == null )
                {
                    LoggerFactory.SetLogLevel(states.Logging.CurrentLevel);
                }
            }

            // Restore log level, if restart while in error state
            PersistentPowerManagementStateManager.SetTimerToDecreaseLogs();
		}
	}

}
