/*
 * Starts and stops the charge point's subsystems in a fixed order, and turns Modbus register
 * writes and central-system responses into internal events. Start begins feeding the watchdog,
 * builds the GUI and the charge point, and launches the event thread that runs the charge point.
 * It then starts the background services, web server, comm handler and Modbus server. The Modbus
 * handlers registered in SetUpModbus turn written values into queued internal events, some of them
 * only after a range check. When the charge point's Start returns on the event thread, or
 * CleanUpResources is called from elsewhere, a lock-guarded one-time teardown runs an ordered list
 * of cleanup steps, each isolated so that one failure does not stop the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Logic.Gui;
using Zenvibex.Charging.ChargePoint.Platform;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Services.ChargingProfiles;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Wifi;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Common.ServiceWindowComm;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.EventThread;
using Zenvibex.Charging.ChargePoint.EventThread.EventQueue;
using Zenvibex.Charging.ChargePoint.FirmwareUpdate;
using Zenvibex.Charging.ChargePoint.Settings;
using ExceptionCode = Zenvibex.Charging.Common.Modbus.ExceptionCode;
using ChargingRateUnitType = Zenvibex.Charging.ChargePoint.Common.BE.ChargingRateUnitType;

namespace Zenvibex.Charging.ChargePoint.Logic
{
    /// <summary>
    /// Holds each started service so CleanUpResources can stop it. These fields stay null until
    /// Start assigns them, which is why most cleanup steps use null-conditional calls.
    /// </summary>
    public class OperationsManager
    {
        /// <summary>
        /// Request timeout given to the GUI websocket communicator built in CreateGuiController.
        /// </summary>
        private static readonly TimeSpan CommTimeout = TimeSpan.FromSeconds(10.0);
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Serializes CleanUpResources, so concurrent callers such as the event thread and an
        /// outside shutdown run the teardown only once.
        /// </summary>
        private readonly object _lockThis = new object();


        private readonly IDiagnosticEventQueue _diagnosticEventQueue;
        private readonly IPrivilegeHelper _privilegeHelper;
        /// <summary>
        /// Cancelled by the "Stop wifi setup" cleanup step. Its token is passed to the Wi-Fi setup
        /// task and exposed through CancellationToken.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Set in the finally block of CleanUpResources, even when a step throws, so later calls
        /// return without repeating any step.
        /// </summary>
        private bool _isCleanedUp = false;

        private IGuiController _guiController;
        private IChargePoint _chargePoint;
        private DriverCollection _drivers;
        private ITaskSchedulerService _taskSchedulerService;
        private IDatabaseCleanupService _databaseCleanupService;
        private IPowerManagementService _powerManagementService;
        private IList<IVoltageCheckService> _voltageCheckServices;
        private GpioService _gpioService;
        private WebServer _webServer;
        private IThreadWrapper _eventThread;
        private IDiagnosticEventService _diagnosticEventService;
        private IChargingProfilesManager _chargingProfilesManager;
        private ICommHandler _commHandler;
        private IModbusServer _modbus;
        private SystemMonitor _systemMonitor;
        private IServiceWindowCommunicator _serviceWindowComm;
        private IPaymentService _paymentService;

        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        /// <summary>
        /// Both fields are set at construction, so the cleanup step that disposes the diagnostic
        /// queue needs no null check even if Start never ran.
        /// </summary>
        public OperationsManager()
        {
            _diagnosticEventQueue = DiagnosticEventQueueProvider.GetQueue();
            _privilegeHelper = PrivilegeHelperProvider.Instance;
        }

        /// <summary>
        /// Builds the GUI controller around a websocket client to the local GUI server on
        /// Const.GuiPort, choosing single- or multi-charger workflows from the model.
        /// </summary>
        private static GuiController CreateGuiController()
        {
            var driverCollection = DriverProvider.Instance;

            var guiEventQueue = GuiEventQueueProvider.Get();

            const int guiServerPort = Const.GuiPort;
            var serverName = $"ws://localhost:{guiServerPort}";

            var guiCommunicator = new GuiCommunicator(new Client(new Uri(serverName), "Gui"), CommTimeout, AppId.Gui, driverCollection, guiEventQueue);
            // One focus instance is shared by the workflow and the controller, so both work on the
            // same focus state.
            var guiWorkflowFocus = new GuiWorkflowFocus();

            IGuiWorkflow guiWorkflow;
            IAuthenticationGuiWorkflow authenticationGuiWorkflow;

            switch (ChargePointModelProvider.Model)
            {
                case ChargePointModel.SingleCharger:
                    guiWorkflow = new SingleChargerWorkflow(guiWorkflowFocus);
                    authenticationGuiWorkflow = new SingleAuthenticationGuiWorkflow();
                    break;
                case ChargePointModel.MultiCharger:
                // Any model other than SingleCharger, including unexpected values, falls through
                // to the multi-charger workflows.
                default:
                    guiWorkflow = new MultiChargerWorkflow(guiWorkflowFocus);
                    authenticationGuiWorkflow = new MultiAuthenticationGuiWorkflow();
                    break;
            }

            var paymentGuiWorkflow = new PaymentGuiWorkflow();

            return new GuiController(guiCommunicator, guiWorkflow, guiWorkflowFocus, authenticationGuiWorkflow, paymentGuiWorkflow, guiEventQueue, InternalEventQueueProvider.GetQueueAccess());
        }

        /// <summary>
        /// Repairs the authentication settings before anything else reads them. It then starts the
        /// GUI controller before ChargePointFactory.Create receives it, so the charge point is
        /// built around a running GUI.
        /// </summary>
        private static OperationsManagerState WireUpChargePoint()
        {
            EnsureAtLeastOneAuthenticationOption();

            var s = new OperationsManagerState
            {
                GuiController = CreateGuiController()
            };

            s.GuiController.Start();

            s.ChargePoint = ChargePointFactory.Create(s.GuiController);
            return s;
        }

        /// <summary>
        /// Carries the two objects created by WireUpChargePoint back to Start, which copies them
        /// into fields.
        /// </summary>
        private class OperationsManagerState
        {
            public IChargePoint ChargePoint { get; set; }
            public IGuiController GuiController { get; set; }
        }
        
        /// <summary>
        /// Lets the identification settings correct themselves for the current model, and saves
        /// them only when EnsureGoodSettings reports a change. Any exception is logged and
        /// swallowed, so startup carries on with the settings already loaded.
        /// </summary>
        private static void EnsureAtLeastOneAuthenticationOption()
        {
            try
            {
                var settings = ChargePointSettingsProvider.Settings;
                var model = ChargePointSettingsProvider.Model;

                // A false result means nothing was changed, so nothing is logged or saved.
                if (!settings.Authorization.Identifications.EnsureGoodSettings(model))
                    return;

                _log.Warn($"{nameof(EnsureAtLeastOneAuthenticationOption)}: fixed identification settings.");
                
                ChargePointSettingsProvider.Save(settings);
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }


        /// <summary>
        /// The order matters here. The watchdog feeder starts first so the board is fed during the
        /// slower startup steps. The charge point and GUI exist before the event thread uses them.
        /// Handlers are attached to the comm handler and the Modbus server before those start.
        /// </summary>
        public void Start()
        {
            _drivers = DriverProvider.Instance;

            _drivers.WatchdogFeeder.Start();

            _diagnosticEventService = DiagnosticEventServiceProvider.GetService();
            _diagnosticEventService.Start();

            var settings = ChargePointSettingsProvider.Settings;

            var s = WireUpChargePoint();

            _chargePoint = s.ChargePoint;
            _guiController = s.GuiController;

            var threadCreator = ThreadCreatorProvider.GetThreadCreator();
            // The event thread runs RunOnEventThread, which calls _chargePoint.Start, so that
            // field must already be set at this point.
            _eventThread = threadCreator.StartBackgroundThread(Const.EventThreadName, RunOnEventThread);

            _serviceWindowComm = ServiceWindowCommunicatorProvider.GetCommunicator();
            _serviceWindowComm.Start();


            _taskSchedulerService = TaskSchedulerServiceProvider.GetService();
            _taskSchedulerService.Start();

            _databaseCleanupService = DatabaseCleanupServiceProvider.GetService();
            _databaseCleanupService.Start();

            SetUpWifi();

            _powerManagementService = PowerManagementServiceProvider.GetService();
            _powerManagementService.Start();

            _chargingProfilesManager = ChargingProfilesManagerProvider.GetManager();
            _chargingProfilesManager.StartServices();

            var chargePointServiceCore = ChargePointServiceCoreProvider.GetCore();
            // The same service core is given to the web server here and to the comm handler below.
            _webServer = new WebServer(chargePointServiceCore, settings, _diagnosticEventQueue, _drivers, _privilegeHelper);
            _webServer.Start();

            _commHandler = CommHandlerProvider.Instance;
            // Subscribed before Start, so the handler is attached before the comm handler begins
            // running. The matching unsubscribe is in the "Stop commHandler" cleanup step.
            _commHandler.OnResponse += StartTransactionResponseHandler;
            
            _commHandler.InjectChargePointServiceCore(chargePointServiceCore);
            
            _commHandler.Start();

            _modbus = ModbusServerProvider.GetInstance();
            // Registers and handlers are filled in before the server starts, so the first request
            // already sees them.
            SetUpModbus();
            _modbus.Start();

            FirmwareStatusUpdaterFactory.Create().CheckForUpgrade(_drivers.BoardInfo);

            // Creates one voltage check service per EVSE. ToArray forces the lazy Select to run
            // now, so every service is created and started here, not on first enumeration during
            // cleanup.
            _voltageCheckServices =
                settings.Evses.Select(e =>
                {
                    var voltageCheckService = VoltageCheckServiceFactory.Create(e);
                    voltageCheckService.Start();
                    return voltageCheckService;
                }).ToArray();

            _gpioService = new GpioService(
                InternalEventQueueAccessProvider.Get(),
                DiagnosticEventQueueProvider.GetQueue(),
                ThreadCreatorProvider.GetThreadCreator());
            _gpioService.Start();

            _paymentService = PaymentServiceProvider.GetService();
            _paymentService.StartResendService();
            
            _systemMonitor = new SystemMonitor();
            _systemMonitor.Start();
        }

        /// <summary>
        /// Body of the event thread. It runs the charge point until its Start returns or throws,
        /// then tears down the whole manager. Leaving Start for any reason is reported as a
        /// workflow transition.
        /// </summary>
        private void RunOnEventThread()
        {
            try
            {
                _chargePoint.Start();
            }
            catch (Exception e)
            {
                _log.Error(e, "Exception during ChargePoint.Start");
            }

            CleanUpResources(ChargePointStopReason.TransitionFromWorkflow);
        }

        /// <summary>
        /// Reacts only to StartTransaction responses and ignores every other call type. It looks up
        /// the charging session to find its connector, then posts the response to the internal
        /// event queue so the event thread handles it.
        /// </summary>
        private static void StartTransactionResponseHandler(ICall call)
        {
            if (call is StartTransactionCall startTxCall)
            {
                var chargingSessionRepository = ChargingSessionRepositoryFactory.Create();

                var chargingSessionId = call.ChargingSessionId.Value;
                var chargingSession = chargingSessionRepository.GetChargingSession(chargingSessionId);

                var internalEvent = new TransactionStartedResponseInternalEvent
                {
                    ChargingSessionId = chargingSessionId,
                    ConnectorId = chargingSession.ConnectorId,
                    Response = startTxCall.Response
                };

                InternalEventQueueAccessProvider.Get().Enqueue(internalEvent);
            }
        }

        /// <summary>
        /// Runs Wi-Fi setup on a task so Start does not wait for it. Passing the token to StartNew
        /// only keeps the task from running if cancellation comes before it begins.
        /// </summary>
        private void SetUpWifi()
        {
            Task.Factory.StartNew(
                () =>
                {
                    var settings = ChargePointSettingsProvider.Settings;
                    var Wifi = WifiProvider.GetInstance();

                    // ApplySettings is called only when Wi-Fi is both installed and enabled. The
                    // watchdog starts only if ApplySettings returns true.
                    if (settings.Network.Wifi.IsInstalled && settings.Network.Wifi.IsEnabled && Wifi.ApplySettings(settings.Network.Wifi))
                    {
                        Wifi.StartWatchdog();
                    }
                }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Maps a grid phase to its Modbus number: L1 gives 1, L2 gives 2, and every other value,
        /// L3 included, gives 3.
        /// </summary>
        private ushort ToModbusPhase(GridPhase phase)
        {
            switch (phase)
            {
                case GridPhase.L1:
                    return 1;
                case GridPhase.L2:
                    return 2;
                default:
                    return 3;
            }
        }


        /// <summary>
        /// Publishes fixed board and connector data in input registers and binds writable holding
        /// registers to handlers. Most handlers queue internal events instead of acting directly,
        /// and return Option.None to accept a write or an ExceptionCode to reject it.
        /// </summary>
        private void SetUpModbus()
        {
            var settings = ChargePointSettingsProvider.Settings;
            var info = _drivers.BoardInfo;
            
            // The trailing numbers are the lengths passed to SetInput for these string values.
            _modbus.SetInput(InputRegister.ChargePointSerialNumber, info.GetSerialNumber(), 20);
            _modbus.SetInput(InputRegister.ChargePointModelName, info.GetModelName(), 20);
            _modbus.SetInput(InputRegister.ChargePointHardwareVersion, info.GetHardwareVersion(), 10);
            _modbus.SetInput(InputRegister.ChargePointOneVersionToRuleThemAll, Const.OneVersionToRuleThemAll, 10);
            // Counts connectors across all EVSEs; for example, two EVSEs with one connector each
            // give 2.
            _modbus.SetInput(InputRegister.NumberOfConnectors, (ushort)settings.Evses.Sum(e => e.Connectors.Length));

            var e1 = settings.Evses.GetEvseById(1);
            var s1 = settings.Evses.GetConnectorById(1);

            // Connector 1 registers are written only when connector 1 is configured. Its EVSE is
            // looked up separately by EVSE id 1.
            if (s1 != null)
            {
                _modbus.SetInput(InputRegister.Connector1Type, (ushort)s1.Type);
                // Reports 1 phase for a single-phase grid connection and 3 otherwise.
                _modbus.SetInput(InputRegister.Connector1NumberOfConnectedPhase, (ushort)(e1.GridConnection.ConnectedToASinglePhase ? 1 : 3));
                _modbus.SetInput(InputRegister.Connector1ConnectedToGridPhaseL1, ToModbusPhase(e1.GridConnection.EvseL1ConnectedToPhase));
                _modbus.SetInput(InputRegister.Connector1ConnectedToGridPhaseL2, ToModbusPhase(e1.GridConnection.EvseL2ConnectedToPhase));
                _modbus.SetInput(InputRegister.Connector1ConnectedToGridPhaseL3, ToModbusPhase(e1.GridConnection.EvseL3ConnectedToPhase));
                _modbus.SetInput(InputRegister.Connector1MaxCurrent, (float)s1.CustomMaxCurrent);
            }

            var e2 = settings.Evses.GetEvseById(2);

            // Connector 2 data needs both EVSE 2 and connector 2 to exist. On a single-EVSE setup
            // these registers are left unset.
            if (e2 != null)
            {
                var s2 = settings.Evses.GetConnectorById(2);

                if (s2 != null)
                {
                    _modbus.SetInput(InputRegister.Connector2Type, (ushort)s2.Type);
                    _modbus.SetInput(InputRegister.Connector2NumberOfConnectedPhase, (ushort)(e2.GridConnection.ConnectedToASinglePhase ? 1 : 3));
                    _modbus.SetInput(InputRegister.Connector2ConnectedToGridPhaseL1, ToModbusPhase(e2.GridConnection.EvseL1ConnectedToPhase));
                    _modbus.SetInput(InputRegister.Connector2ConnectedToGridPhaseL2, ToModbusPhase(e2.GridConnection.EvseL2ConnectedToPhase));
                    _modbus.SetInput(InputRegister.Connector2ConnectedToGridPhaseL3, ToModbusPhase(e2.GridConnection.EvseL3ConnectedToPhase));
                    _modbus.SetInput(InputRegister.Connector2MaxCurrent, (float)s2.CustomMaxCurrent);
                }
            }

            // Both status registers start as Available in the numbering returned by
            // ToPreviousEnumState. Connector 2 is set even when it is not configured.
            _modbus.SetInput(InputRegister.Connector1Status, (ushort) ChargerStatusExtension.ToPreviousEnumState(ChargerStatus.Available));            
            _modbus.SetInput(InputRegister.Connector2Status, (ushort) ChargerStatusExtension.ToPreviousEnumState(ChargerStatus.Available));

            // The written float is truncated to whole amps before the check, so 16.7 becomes 16.
            // Values from 0 to CustomMaxCurrent inclusive are accepted. With a limit of 32,
            // writing 40 returns IllegalDataValue and queues no event.
            _modbus.SetHandler(HoldingRegister.Connector1AlterCurrentSetpointA, s =>
            {
                var connectorSettings = ChargePointSettingsProvider.Settings.Evses.GetConnectorById(1);

                s.GetHolding(HoldingRegister.Connector1AlterCurrentSetpointA, out float value);

                if ((int) value < 0 || (int) value > connectorSettings.CustomMaxCurrent)
                {
                    return ExceptionCode.IllegalDataValue;
                }

                InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(1, (int)value, ChargingRateUnitType.Current, SetpointSource.Modbus));

                return Option.None;
            });

            // Sends a null limit instead of a number for connector 1.
            _modbus.SetHandler(HoldingRegister.Connector1ClearCurrentSetpointA, s =>
            {
                InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(1, null, ChargingRateUnitType.Current, SetpointSource.Modbus));

                return Option.None;
            });

            _modbus.SetHandler(HoldingRegister.Connector1AlterCurrentSetpoint, s => SetCurrentSetpointFromPower(s, 1));
            // The start-transaction registers for both connectors are bound on every model, unlike
            // the other connector 2 handlers below.
            _modbus.SetHandler(HoldingRegister.Connector1StartTransaction, s => ModbusRfidStart(s, 1));
            _modbus.SetHandler(HoldingRegister.Connector2StartTransaction, s => ModbusRfidStart(s, 2));

            // Queues the same null-limit event as the clear handler for the amp register.
            _modbus.SetHandler(HoldingRegister.Connector1ClearCurrentSetpoint, s =>
            {
                InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(1, null, ChargingRateUnitType.Current, SetpointSource.Modbus));
                return Option.None;
            });

            // OCPP ChargePoint reset emulation
            _modbus.SetHandler(HoldingRegister.Connector1StopTransaction, s =>
            {
                InternalEventQueueAccessProvider.Get().Enqueue(new StopChargingInternalEvent(1, ChargingSessionStopReason.RemoteReset));

                return Option.None;
            });

            // The fallback limit is truncated to int and forwarded without the range check that
            // the amp setpoint handler applies.
            _modbus.SetHandler(HoldingRegister.Connector1AlterFallbackCurrentLimit, s =>
            {
                s.GetHolding(HoldingRegister.Connector1AlterFallbackCurrentLimit, out float value);
                InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(1, (int)value, ChargingRateUnitType.Current, SetpointSource.Modbus));

                return Option.None;
            });

            // The departure time read from the register is passed as the third argument, with null
            // as the second.
            _modbus.SetHandler(HoldingRegister.Connector1AlterDepartureTime, s =>
            {
                s.GetHolding(HoldingRegister.Connector1AlterDepartureTime, out DateTime value);

                InternalEventQueueAccessProvider.Get().Enqueue(new DepartureTimeChangedInternalEvent(1, null, value));

                return Option.None;
            });


            // The remaining connector 2 handlers are registered only on multi-charger models.
            if (ChargePointModelProvider.Model == ChargePointModel.MultiCharger)
            {
                // Same truncation and inclusive 0..CustomMaxCurrent check as connector 1, against
                // connector 2's own limit.
                _modbus.SetHandler(HoldingRegister.Connector2AlterCurrentSetpointA, s =>
                {
                    var connectorSettings = ChargePointSettingsProvider.Settings.Evses.GetConnectorById(2);

                    s.GetHolding(HoldingRegister.Connector2AlterCurrentSetpointA, out float value);

                    if ((int) value < 0 || (int) value > connectorSettings.CustomMaxCurrent)
                    {
                        return ExceptionCode.IllegalDataValue;
                    }

                    InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(2, (int)value, ChargingRateUnitType.Current, SetpointSource.Modbus));

                    return Option.None;
                });

                _modbus.SetHandler(HoldingRegister.Connector2ClearCurrentSetpointA,
                    s =>
                    {
                        InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(2, null, ChargingRateUnitType.Current, SetpointSource.Modbus));

                        return Option.None;
                    });

                _modbus.SetHandler(HoldingRegister.Connector2AlterCurrentSetpoint, s => SetCurrentSetpointFromPower(s, 2));

                _modbus.SetHandler(HoldingRegister.Connector2ClearCurrentSetpoint,
                    s =>
                    {
                        InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(2, null, ChargingRateUnitType.Current, SetpointSource.Modbus));
                        return Option.None;
                    });

                // OCPP ChargePoint reset emulation
                _modbus.SetHandler(HoldingRegister.Connector2StopTransaction, s =>
                {
                    InternalEventQueueAccessProvider.Get().Enqueue(new StopChargingInternalEvent(2, ChargingSessionStopReason.RemoteReset));

                    return Option.None;
                });

                _modbus.SetHandler(HoldingRegister.Connector2AlterFallbackCurrentLimit, s =>
                {
                    s.GetHolding(HoldingRegister.Connector2AlterFallbackCurrentLimit, out float value);
                    InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(2, (int)value, ChargingRateUnitType.Current, SetpointSource.Modbus));

                    return Option.None;
                });

                _modbus.SetHandler(HoldingRegister.Connector2AlterDepartureTime, s =>
                {
                    s.GetHolding(HoldingRegister.Connector2AlterDepartureTime, out DateTime value);

                    InternalEventQueueAccessProvider.Get().Enqueue(new DepartureTimeChangedInternalEvent(2, null, value));

                    return Option.None;
                });
            }
            
            // Any write to this register, whatever its value, queues a charge point stopping
            // event.
            _modbus.SetHandler(HoldingRegister.ChangeChargePointState, s =>
            {
                InternalEventQueueAccessProvider.Get().Enqueue(new ChargePointStoppingInternalEvent(ChargePointStopReason.ModbusCommunicationStateChange));
                return Option.None;
            });


            // Passes the received time straight to the privilege helper to set the system clock.
            _modbus.SetHandler(HoldingRegister.AlterSystemTime, s =>
            {
                s.GetHolding(HoldingRegister.AlterSystemTime, out DateTime time);

                _privilegeHelper.SetSystemTime(time);

                return Option.None;
            });

            // The communication check timer runs only when a fallback current is configured, and
            // its callback queues a ModbusCommunicationStateEvent. The timeout setting is
            // multiplied by 1000, so 30 is passed as 30000.
            if (ChargePointSettingsProvider.Settings.SmartHome.ModbusOp.CommunicationLostFallbackCurrent != null)
            {
                _modbus.StartModbusCommCheckTimer(() =>
                {
                    InternalEventQueueAccessProvider.Get().Enqueue(new ModbusCommunicationStateEvent());
                },
                ChargePointSettingsProvider.Settings.SmartHome.ModbusOp.CommunicationLostFallbackTimeout * 1000);
            }
        }

        /// <summary>
        /// Converts a power value written to the register into a current setpoint: it divides the
        /// value by 0.23 times the phase count and truncates the result. For example, 5.0 on a
        /// single-phase EVSE gives 5.0/0.23 = 21.7, so 21. If PhaseUsed.Factor() returns 3, then
        /// 11.0 gives 11.0/0.69 = 15.9, so 15.
        /// </summary>
        private static Option<ExceptionCode> SetCurrentSetpointFromPower(IModbusServer s, int connectorId)
        {
            var connectorSettings = ChargePointSettingsProvider.Settings.Evses.GetConnectorById(connectorId);
            var evseSettings = ChargePointSettingsProvider.Settings.Evses.GetEvseByConnectorId(connectorId);
            // Any connector id other than 1 reads the connector 2 register.
            var register = connectorId == 1 ? HoldingRegister.Connector1AlterCurrentSetpoint : HoldingRegister.Connector2AlterCurrentSetpoint;

            s.GetHolding(register, out float power);

            var evseInfo = EventThreadStateSnapshotProvider.Get().GetEvseInfo(connectorId);

            // Without a snapshot of the EVSE the phase count cannot be found, so the write is
            // refused with IllegalFunction.
            if (evseInfo == null)
                return ExceptionCode.IllegalFunction;

            float numberOfPhasses;
            // A single-phase grid connection forces one phase. Otherwise the factor of PhaseUsed
            // from the current charging data is used.
            if (evseSettings.GridConnection.ConnectedToASinglePhase)
                numberOfPhasses = 1;
            else
                numberOfPhasses = evseInfo.ChargingData.PhaseUsed.Factor();

            var value = (int)(power / (0.23f * numberOfPhasses));

            // Same inclusive 0..CustomMaxCurrent range as the amp registers, applied after
            // truncation.
            if (value < 0 || value > connectorSettings.CustomMaxCurrent)
            {
                return ExceptionCode.IllegalDataValue;
            }

            InternalEventQueueAccessProvider.Get().Enqueue(new ConnectorMaxOutputInternalEvent(connectorId, value, ChargingRateUnitType.Current, SetpointSource.Modbus));

            return Option.None;
        }

        /// <summary>
        /// Treats a string written to a start-transaction register as if an RFID card with that id
        /// had been swiped at the connector. The value 10 is the length passed for reading the
        /// string, and ids other than 1 read the connector 2 register.
        /// </summary>
        private static Option<ExceptionCode> ModbusRfidStart(IModbusServer s, int connectorId)
        {
            var reg = connectorId == 1 ? HoldingRegister.Connector1StartTransaction : HoldingRegister.Connector2StartTransaction;
            s.GetHolding(reg, out string value, 10);

            var internalEvent = new RfidCardSwipedInternalEvent(new IdTag(value), connectorId);

            InternalEventQueueAccessProvider.Get().Enqueue(internalEvent);

            return Option.None;
        }
        
        /// <summary>
        /// Runs the teardown at most once. The lock makes a concurrent caller wait and then return
        /// early, and _isCleanedUp is set in finally even if building the steps throws. Each step
        /// runs in its own try, so a failing step is logged and the later steps still run.
        /// </summary>
        public void CleanUpResources(ChargePointStopReason reason)
        {
            lock (_lockThis)
            {
                if (_isCleanedUp)
                {
                    return;
                }

                try
                {
                    _log.Info($"{nameof(CleanUpResources)} reason: {reason}");

                    var steps = GetCleanupSteps();

                    for (var i = 0; i < steps.Count; i++)
                    {
                        try
                        {
                            _log.Info($"Step {i + 1}/{steps.Count}: {steps[i].Description}");

                            steps[i].Action(reason);
                        }
                        catch (Exception e)
                        {
                            _log.Error(e, $"Exception while performing {steps[i].Description}");
                        }
                    }
                }
                finally
                {
                    _isCleanedUp = true;

                    _log.Info($"{nameof(CleanUpResources)} reason: {reason} FINISHED");
                }
            }
        }

        /// <summary>
        /// Pairs a log description with an action; the action receives the stop reason passed to
        /// CleanUpResources.
        /// </summary>
        private class CleanupStep
        {
            public readonly string Description;
            public readonly Action<ChargePointStopReason> Action;

            public CleanupStep(string description, Action<ChargePointStopReason> action)
            {
                Description = description;
                Action = action;
            }
        }

        /// <summary>
        /// Lists the teardown in execution order, roughly the reverse of Start. External interfaces
        /// go first, then background services, then the charge point and its event thread, then
        /// communications and the GUI. The watchdog feeder comes last. Null-conditional calls cover
        /// fields that Start never reached.
        /// </summary>
        private List<CleanupStep> GetCleanupSteps()
        {
            return new List<CleanupStep>
            {
                new CleanupStep("Stop VoltageCheckService", _ =>
                {
                    if (_voltageCheckServices != null)
                    {
                        foreach (var voltageCheckService in _voltageCheckServices)
                        {
                            voltageCheckService.Dispose();
                        }
                    }
                }),

                new CleanupStep("Stop webServer", _ =>
                {
                    _webServer?.Stop();
                }),

                new CleanupStep("Stop modbus server", _ =>
                {
                    _modbus?.Stop();
                }),

                new CleanupStep("Stop powerManagementService", _ =>
                {
                    _powerManagementService?.Stop();
                }),

                new CleanupStep("Stop retrying payment transactions", _ =>
                {
                    _paymentService?.StopResendService();
                }),
                
                new CleanupStep("Stop wifi watchdog", _ =>
                {
                    WifiProvider.GetInstance().StopWatchdog();
                }),

                new CleanupStep("Stop wifi setup", _ =>
                {
                    // Cancels the token given to the Wi-Fi setup task; this only stops a task that
                    // has not yet begun.
                    _cancellationTokenSource.Cancel();
                }),

                new CleanupStep("Stop databaseCleanupService", _ =>
                {
                    _databaseCleanupService?.Stop();
                }),

                new CleanupStep("Stop taskSchedulerService", _ =>
                {
                    _taskSchedulerService?.Stop();
                }),

                new CleanupStep("Stop systemMonitor", _ =>
                {
                    _systemMonitor?.Stop();
                }),

                new CleanupStep("Stop ChargingProfilesManager", _ =>
                {
                    _chargingProfilesManager?.StopServices();
                }),

                new CleanupStep("Stop chargePoint", reason =>
                {
                    // The charge point is stopped with the teardown reason before it is disposed.
                    if (_chargePoint != null)
                    {
                        _chargePoint.Stop(reason);

                        _chargePoint.Dispose();
                    }
                }),

                new CleanupStep("Join eventThread", reason =>
                {
                    // Waits on the event thread, with 1000 as the join bound, after the charge
                    // point has been told to stop.
                    _eventThread?.Join(1000);
                }),

                new CleanupStep("Stop diagnosticEventService", reason =>
                {
                    _diagnosticEventService?.Stop();
                }),
                
                new CleanupStep("Stop commHandler", reason =>
                {
                    // Fetched from the provider instead of using _commHandler. The response
                    // handler added in Start is removed before the handler is stopped.
                    var commHandler = CommHandlerProvider.Instance;
                    commHandler.OnResponse -= StartTransactionResponseHandler;
                    commHandler.Stop();
                }),

                 new CleanupStep("Stop ServiceWindow communication",reason =>
                {
                    if (_serviceWindowComm != null)
                    {
                        // Sends the shutdown reason to the service window before its communicator
                        // stops.
                        _serviceWindowComm.SendSystemShutdown(reason);
                        _serviceWindowComm.Stop();
                    }
                }),

                new CleanupStep("Stop guiController", reason =>
                {
                    _guiController?.Stop(reason);
                }),

                new CleanupStep("Dispose diagnosticEventQueue", reason =>
                {
                    // Disposed only after the diagnostic event service has stopped. The queue
                    // comes from the constructor, so it needs no null check.
                    _diagnosticEventQueue.Dispose();
                }),

                new CleanupStep("Stop watchdog feeder", reason =>
                {
                    // Last step, so the watchdog keeps being fed until every other step has run.
                    _drivers.WatchdogFeeder.Stop();
                })
            };
        }
    }
}
