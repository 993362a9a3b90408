/*
 * Sends calls from the charge point to the central system and tracks whether that link works. A
 * boot notification loop on a timer repeats until the server accepts. Before that, calls are
 * forced into the queue, and once the server rejects, new calls are dropped. Calls that Prepare
 * routes to the first queue go out on a background thread, queued calls are drained by a resend
 * timer after acceptance, and a heartbeat timer fires after an idle interval. Every send outcome
 * passes through UpdateCommunicationStatus, which raises connection events, switches time servers
 * and feeds the communication checker. CommHandlerProvider builds and caches one instance from
 * settings.
 */
using System;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// Start must run before first-queue calls are delivered. Stop halts the timers and the send
    /// thread before closing websockets.
    /// </summary>
    internal class CommHandler : ICommHandler
    {
        private readonly CentralSystemClientSettings _settings;

        /// <summary>
        /// SendSync and SendAsync fill this queue and FirstSendMain empties it. Anything left at
        /// shutdown moves to _resendingQueue.
        /// </summary>
        private readonly IEventQueue<CallInfo> _firstSendingQueue;
        private readonly IResendingQueue _resendingQueue;
        private readonly IMessageSender _sender;

        private readonly DriverCollection _drivers;
        private readonly IThreadCreator _threadCreator;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;
        private readonly ICentralSystemCommunicationChecker _communicationChecker;
        private readonly IPrivilegeHelper _privilegeHelper;

        private IThreadWrapper _firstSendingThread;
        /// <summary>
        /// Guards the status and time fields, which are updated from timer callbacks and from the
        /// first-send thread.
        /// </summary>
        private readonly object _messageTimeLock = new object();
        /// <summary>
        /// Taken with TryLock, so overlapping resend timer callbacks do not drain the queue at the
        /// same time.
        /// </summary>
        private readonly object _resendingLock = new object();
        private readonly Timer _resendTimer;
        private readonly Timer _bootTimer;
        private readonly Timer _heartbeatTimer;

        private readonly string _modelName;
        private readonly string _serialNumber;
        private readonly string _energyMeterType;
        private readonly string _energyMeterSerial;

        /// <summary>
        /// Set to zero after Accepted, which stops OnBoot from rescheduling itself.
        /// </summary>
        private TimeSpan _bootResendInterval;
        private TimeSpan _heartbeatInterval;
        private DateTime? _lastSentTime;
        private DateTime? _lastSuccessfulSentTime;
        private DateTime? _lastReceivedTime;

        /// <summary>
        /// Raised on the sending thread with the call after a successful first send, or after a
        /// resend that returns Succeeded or InvalidTransaction.
        /// </summary>
        public event Action<ICall> OnResponse;

        public BootStateEnum BootState { get; private set; }
        public CentralSystemCommunicationStatus CommunicationStatus { get; private set; }
        /// <summary>
        /// Wall-clock time at which UpdateCommunicationStatus last recorded a newer answered send;
        /// null until then.
        /// </summary>
        public DateTime? LastMessageTime
        {
            get
            {
                lock (_messageTimeLock)
                {
                    return _lastReceivedTime;
                }
            }
        }
        /// <summary>
        /// OnHeartbeat checks this before sending and TriggerHeartbeat checks it before rearming,
        /// so clearing it stops heartbeats from being sent.
        /// </summary>
        public bool IsHeartbeatEnabled { get; set; }

        public CommHandler(IEventQueue<CallInfo> firstMessageQueue, IResendingQueue resendingQueue, IMessageSender sender,
                            DriverCollection drivers, IDiagnosticEventQueue diagnosticEventQueue,
                            ICentralSystemCommunicationChecker communicationChecker, IPrivilegeHelper privilegeHelper)
        {
            var settings = ChargePointSettingsProvider.Settings;
            _settings = settings.CentralSystem.Client;

            _firstSendingQueue = firstMessageQueue;

            _resendingQueue = resendingQueue;
            // Lets the resending queue kick the resend timer when it has items.
            _resendingQueue.OnWakeUp += OnResendingQueueWakeUp;

            _sender = sender;

            _drivers = drivers;
            _threadCreator = ThreadCreatorProvider.GetThreadCreator();
            _diagnosticEventQueue = diagnosticEventQueue;
            _communicationChecker = communicationChecker;
            _privilegeHelper = privilegeHelper;

            _communicationChecker.Initialize(() => false);

            // These timers start disarmed; Start and OnBoot arm them as one-shots.
            _bootTimer = new Timer(OnBoot);
            _resendTimer = new Timer(SendQueuedMessages);
            _heartbeatTimer = new Timer(OnHeartbeat);

            _bootResendInterval = _settings.RetryInterval;
            _heartbeatInterval = _settings.HeartbeatInterval;
            IsHeartbeatEnabled = true;

            // With this rule set, status notifications already queued are discarded at
            // construction.
            if (_settings.ObeyOcppNotificationRules)
                _resendingQueue.DeleteStatusNotifications();

            try
            {
                _modelName = _drivers.BoardInfo.GetModelName();
                _serialNumber = _drivers.BoardInfo.GetSerialNumber();
                // An empty or "N/A" board serial is replaced by the configured identity. If
                // reading throws, any value not yet read stays null and BootNotification sends it
                // as null.
                if (string.IsNullOrEmpty(_serialNumber) || _serialNumber == "N/A")
                {
                    _log.Info("Serial number is not present, using central system identity from BootNotification ({0})", settings.CentralSystem.Identity);
                    _serialNumber = settings.CentralSystem.Identity;
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to read board model and/or serial number");
            }

            try
            {
                // Only the meter of EVSE 1 is reported. Without that EVSE, or on failure, meter
                // type and serial stay null.
                EvseSettings evse = settings.Evses.GetEvseById(1);
                if (evse != null)
                {
                    var energyMeter = _drivers.EnergyMeter[evse.EvseId];
                    _energyMeterType = energyMeter.MeterType.ToString();
                    _energyMeterSerial = energyMeter.GetSerialNumber();
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to read energy meter serial number");
            }
        }

        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            _sender.InjectChargePointServiceCore(chargePointServiceCore);
        }

        /// <summary>
        /// Returns without sending while Rejected, but the finally still rearms the timer. On
        /// success the server time is applied to the system clock. A zero period makes the timer
        /// fire once, so each heartbeat schedules the next.
        /// </summary>
        public void TriggerHeartbeat()
        {
            DateTime start = DateTime.UtcNow;

            try
            {
                if (BootState == BootStateEnum.Rejected)
                {
                    return;
                }

                CallStatus callStatus = _sender.SendHeartbeat(out DateTime serverTime);
                UpdateCommunicationStatus(start, callStatus);
                if (callStatus == CallStatus.Succeeded)
                    _privilegeHelper.SetSystemTime(serverTime);
            }
            catch (Exception e)
            {
                _log.Error(e, "Heartbeat call failed");
            }
            finally
            {
                if (IsHeartbeatEnabled)
                    _heartbeatTimer.Change(_heartbeatInterval, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// A StopTransaction call notifies the checker before anything else, so the after-charging
        /// grace starts even when the call is dropped. Before acceptance, Prepare is forced to
        /// queue. Only a FirstQueue result is enqueued here, and the caller then blocks until
        /// FirstSendMain, or its shutdown drain, sets the event.
        /// </summary>
        public void SendSync(ICall call)
        {
            if (call is StopTransactionCall)
                _communicationChecker.ChargingStopped();

            if (BootState == BootStateEnum.Rejected)
            {
                return;
            }

            bool isPreBoot = BootState != BootStateEnum.Accepted;
            if (_sender.Prepare(call, forceQueue: isPreBoot) == CallStatus.FirstQueue)
            {
                using (var evt = new ManualResetEvent(false))
                {
                    var callInfo = new CallInfo { Call = call, Completed = evt };
                    _firstSendingQueue.Enqueue(callInfo);
                    callInfo.Completed.WaitOne();
                }
            }
        }

        /// <summary>
        /// Routes like SendSync but does not wait. Completed stays null, so FirstSendMain has
        /// nothing to signal.
        /// </summary>
        public void SendAsync(ICall call)
        {
            if (call is StopTransactionCall)
                _communicationChecker.ChargingStopped();

            if (BootState == BootStateEnum.Rejected)
            {
                return;
            }

            bool isPreBoot = BootState != BootStateEnum.Accepted;
            if (_sender.Prepare(call, forceQueue: isPreBoot) == CallStatus.FirstQueue)
            {
                var callInfo = new CallInfo { Call = call };
                _firstSendingQueue.Enqueue(callInfo);
            }
        }

        /// <summary>
        /// The send thread exists before anything is queued, the boot timer fires at once, and the
        /// checker starts its silence clock last.
        /// </summary>
        public void Start()
        {
            _firstSendingThread = _threadCreator.StartBackgroundThread("CommHandler first queue", FirstSendMain);
            _bootTimer.Change(0, Timeout.Infinite);

            _sender.StartWebsocketsCommunication();

            _communicationChecker.Start();
        }

        /// <summary>
        /// The checker and timers stop first so no new work is scheduled. Cancel ends the thread's
        /// wait, and Join waits for its drain before websockets close.
        /// </summary>
        public void Stop()
        {
            _communicationChecker.Stop();
            _bootTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _resendTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _heartbeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _firstSendingQueue.Cancel();
            _firstSendingThread.Join();
            _sender.StopWebsocketsCommunication();
        }

        /// <summary>
        /// Goes through SendSync rather than OnBoot, so it neither retries nor changes BootState.
        /// </summary>
        public void SendBootNotification()
        {
            SendSync(CreateBootNotificationCall());
        }

        public void DeleteFirmwareStatusNotifications()
        {
            _resendingQueue.DeleteFirmwareStatusNotifications();
        }

        // -----------------------------------------------------------------------------------------------------------------

        private BootNotificationCall CreateBootNotificationCall()
        {
            // Blocks on the modem task. With no SIM info, Imsi and Iccid are null.
            SimInfo? simInfo = _drivers.Modem.GetSimInfo().Result;

            var request = new BootNotificationRequest()
            {
                ChargeBoxSerialNumber = _serialNumber,
                ChargePointModel = _modelName,
                ChargePointSerialNumber = _serialNumber,
                ChargePointVendor = "Zenvibex",
                FirmwareVersion = Const.OneVersionToRuleThemAll,            // not available at hardware layer
                Imsi = simInfo?.Imsi,
                Iccid = simInfo?.Iccid,
                MeterType = _energyMeterType,
                MeterSerialNumber = _energyMeterSerial
            };

            return new BootNotificationCall { Request = request };
        }

        /// <summary>
        /// Tries up to three times. Only NoResponse or an exception moves on to the next try, and
        /// any other status ends the loop. If the last try throws, callStatus keeps the value from
        /// the previous try.
        /// </summary>
        private void OnBoot(object state)
        {
            try
            {
                CallStatus callStatus = CallStatus.NoResponse;
                
                BootNotificationCall call = null;
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        DateTime start = DateTime.UtcNow;

                        call = CreateBootNotificationCall();
                        callStatus = _sender.SendBootNotification(call);
                        
                        UpdateCommunicationStatus(start, callStatus);

                        if (callStatus == CallStatus.NoResponse)
                        {
                            _log.Verbose("BootNotification call: no response.");
                            continue;
                        }
                        else
                            break;
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Error while calling BootNotification");
                    }
                }

                // An outcome other than Succeeded leaves _bootResendInterval unchanged, so the
                // next attempt comes after the last interval, which starts as RetryInterval.
                if (callStatus == CallStatus.Succeeded)
                {
                    BootNotificationResponse response = call.Response;

                    DateTime currentTime = response.CurrentTime;
                    // Only ApplicationException is tolerated here. Any other exception skips the
                    // status switch, though the finally still reschedules.
                    try
                    {
                        _privilegeHelper.SetSystemTime(currentTime);
                    }
                    catch (ApplicationException exc)
                    {
                        _log.Warn("Setting system time failed: " + exc.Message);
                    }

                    switch (response.Status)
                    {
                        case RegistrationStatus.Pending:
                            // Pending is retried like Rejected, after the server's interval, until
                            // the server answers Accepted.
                            _bootResendInterval = response.Interval;
                            _bootResendInterval = (_bootResendInterval == TimeSpan.Zero) ? _settings.RetryInterval : _bootResendInterval;
                            BootState = BootStateEnum.Pending;
                            break;

                        // Calls are dropped in this state, yet the boot timer keeps retrying.
                        // Example: an interval of 0 falls back to RetryInterval.
                        case RegistrationStatus.Rejected:
                            _bootResendInterval = response.Interval;
                            _bootResendInterval = (_bootResendInterval == TimeSpan.Zero) ? _settings.RetryInterval : _bootResendInterval;
                            BootState = BootStateEnum.Rejected;
                            break;

                        // Zeroing the resend interval ends the boot loop. The resend timer fires
                        // at once to drain calls queued before acceptance. Heartbeats begin after
                        // the server's interval, or after the configured one when the server sends
                        // zero.
                        case RegistrationStatus.Accepted:
                            _bootResendInterval = TimeSpan.Zero;
                            _heartbeatInterval = response.Interval;
                            _heartbeatInterval = (_heartbeatInterval == TimeSpan.Zero) ? _settings.HeartbeatInterval : _heartbeatInterval;
                            BootState = BootStateEnum.Accepted;
                            _resendTimer.Change(TimeSpan.Zero, TimeSpan.Zero);
                            _heartbeatTimer.Change(_heartbeatInterval, TimeSpan.Zero);
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                _log.Error(e, "BootNotification call failed");
            }
            finally
            {
                if (_bootResendInterval != TimeSpan.Zero)
                    _bootTimer.Change(_bootResendInterval, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Runs on the background thread until WaitForEvent returns None after Cancel. Each call's
        /// status is recorded and OnResponse fires on success. Completed is set whatever the
        /// result, so a SendSync waiter is released even when the send fails.
        /// </summary>
        private void FirstSendMain()
        {
            Option<CallInfo> callInfo = Option<CallInfo>.None;

            try
            {
                while (true)
                {
                    callInfo = _firstSendingQueue.WaitForEvent();
                    if (callInfo.HasValue == false)
                        break;              // exit, thread stopping

                    try
                    {
                        DateTime start = DateTime.UtcNow;
                        CallStatus callStatus = _sender.SendFirstQueued(callInfo.Value.Call);
                        UpdateCommunicationStatus(start, callStatus);

                        if (callStatus == CallStatus.Succeeded)
                        {
                            OnResponse?.Invoke(callInfo.Value.Call);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Message first sending failed");
                    }
                    finally
                    {
                        callInfo.Value.Completed?.Set();
                    }
                }
            }
            finally
            {
                // On leaving the loop, a call still held in callInfo and every item left in the
                // first queue move to the resending queue, and their waiters are released.
                if (callInfo.HasValue)
                {
                    _resendingQueue.Enqueue(callInfo.Value.Call); 
                }

                foreach (CallInfo remainingInfo in _firstSendingQueue.ToArray())
                {
                    _resendingQueue.Enqueue(remainingInfo.Call);
                    remainingInfo.Completed?.Set();
                }
            }
        }

        private void OnResendingQueueWakeUp(object sender, EventArgs e)
        {
            // queue is not empty, wake up now!
            _resendTimer.Change(TimeSpan.Zero, TimeSpan.Zero);
        }

        /// <summary>
        /// Runs only after acceptance and on one thread at a time. It keeps resending from the
        /// queue head while each answer is Succeeded or InvalidTransaction; any other status ends
        /// the pass until the next tick.
        /// </summary>
        private void SendQueuedMessages(object state)
        {
            if (BootState != BootStateEnum.Accepted)
                return;

            using (var _ = LockGuard.TryLock(_resendingLock))
            {
                if (_.Locked == false)
                    return;

                try
                {
                    bool keepGoing = true;
                    ICall call;
                    while (keepGoing && (call = _sender.PeekQueued()) != null)
                    {
                        DateTime start = DateTime.UtcNow;
                        CallStatus callStatus = _sender.ResendQueued(call);
                        UpdateCommunicationStatus(start, callStatus);

                        keepGoing = (callStatus == CallStatus.Succeeded) 
                                    || (callStatus == CallStatus.InvalidTransaction);

                        if (keepGoing)
                        {
                            OnResponse?.Invoke(call);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error(e, "Message resending failed");
                }
                finally
                {
                    // Rearms after RetryInterval even when the queue is empty, so the queue is
                    // polled at that rate. A pass skipped by the BootState check or by TryLock
                    // does not rearm; OnBoot kicks the timer on acceptance.
                    _resendTimer.Change(_settings.RetryInterval, TimeSpan.Zero);
                }
            }
        }

        private void OnHeartbeat(object state)
        {
            if (IsHeartbeatEnabled)
                TriggerHeartbeat();
        }

        /// <summary>
        /// Only outcomes that reached the network update the status. Local outcomes return early
        /// and touch no timers.
        /// </summary>
        private void UpdateCommunicationStatus(DateTime sentTime, CallStatus callStatus)
        {
            switch (callStatus)
            {
                case CallStatus.Succeeded:
                case CallStatus.ProtocolError:
                case CallStatus.TlsError:
                case CallStatus.ConnectFailure:
                case CallStatus.NoResponse:
                case CallStatus.DnsResolutionFailed:
                    // call was sent and our status changed
                    break;

                case CallStatus.Enqueued:
                case CallStatus.LimitReached:
                case CallStatus.LimitReachedNotification:
                case CallStatus.InvalidTransaction:
                    // call was either enqueued, or failed locally
                    // both cases have no impact to communication status
                    return;

                default:
                    return;
            }

            lock (_messageTimeLock)
            {
                // Ordered by send start, so an older send that finishes late cannot overwrite a
                // newer result. Example: a heartbeat started at t=0 times out at t=30 s, while a
                // resend started at t=5 s succeeded. The heartbeat's result is ignored and the
                // status stays Connected.
                if (!_lastSentTime.HasValue || sentTime > _lastSentTime.Value)
                {
                    CentralSystemCommunicationStatus previousCommStatus = CommunicationStatus;
                    CommunicationStatus = ToCommunicationStatus(callStatus);
                    _lastSentTime = sentTime;

                    // On a change, a connection established or lost diagnostic event is queued.
                    // Time servers are cleared while online and set to the configured list while
                    // offline.
                    if (CommunicationStatus != previousCommStatus)
                    {
                        bool isOnline = CommunicationStatus == CentralSystemCommunicationStatus.Connected;
                        NetworkSettings networkSettings = ChargePointSettingsProvider.Settings.Network;

                        _diagnosticEventQueue.EnqueueOtherEvent(isOnline
                            ? EventTypeEnum.CentralSystemConnectionEstablished
                            : EventTypeEnum.CentralSystemConnectionLost, "");
                        _drivers.Network.SetTimeServers(isOnline ? Array.Empty<string>() : networkSettings.Timeservers);
                    }
                }

                // Depends on the numeric order of CallStatus; statuses up to ProtocolError count
                // as answered. Only newer sends move _lastReceivedTime, but every answer restarts
                // the checker's silence clock.
                if (callStatus <= CallStatus.ProtocolError)
                {
                    // if available, Central System established TCP connection and processed the message, 
                    // even if it returned an error.
                    if (!_lastSuccessfulSentTime.HasValue || _lastSuccessfulSentTime < sentTime)
                    {
                        _lastSuccessfulSentTime = sentTime;
                        _lastReceivedTime = DateTime.UtcNow;
                    }
                    _communicationChecker.ResponseReceived();
                }
            }

            // After acceptance, any network outcome pushes the next heartbeat a full interval out,
            // so heartbeats go out only after idle time.
            if (BootState == BootStateEnum.Accepted)
                _heartbeatTimer.Change(_heartbeatInterval, TimeSpan.Zero);
        }

        /// <summary>
        /// Throws for statuses outside the six network outcomes; the filter in
        /// UpdateCommunicationStatus keeps those from reaching it.
        /// </summary>
        private static CentralSystemCommunicationStatus ToCommunicationStatus(CallStatus callStatus)
        {
            switch (callStatus)
            {
                case CallStatus.Succeeded:
                    return CentralSystemCommunicationStatus.Connected;
                case CallStatus.ProtocolError:
                    return CentralSystemCommunicationStatus.ProtocolError;
                case CallStatus.TlsError:
                    return CentralSystemCommunicationStatus.TlsError;
                case CallStatus.ConnectFailure:
                    return CentralSystemCommunicationStatus.ConnectFailure;
                case CallStatus.NoResponse:
                    return CentralSystemCommunicationStatus.NoResponse;
                case CallStatus.DnsResolutionFailed:
                    return CentralSystemCommunicationStatus.DnsResolutionFailed;
                default:
                    throw new System.ApplicationException("Unexpected call status: " + callStatus);
            }
        }

        private static readonly ILogger _log = LoggerFactory.CreateLogger();
    }

    /// <summary>
    /// Lazily builds one handler under a lock. When communication is disabled in settings, a
    /// NullCommHandler is cached instead.
    /// </summary>
    public static class CommHandlerProvider
    {
        public static ICommHandler Instance
        {
            get
            {
                lock (_lockThis)
                {
                    if (_instance != null) return _instance;

                    var settings = ChargePointSettingsProvider.Settings;

                    if (settings.CentralSystem.CommunicationEnabled)
                    {
                        _instance = CreateCommHandler();
                    }
                    else
                    {
                        _instance = new NullCommHandler();
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// The same ResendingQueue instance goes to both the sender and the handler, so both work
        /// on one queue.
        /// </summary>
        private static CommHandler CreateCommHandler()
        {
            DriverCollection drivers = DriverProvider.Instance;

            var resendingQueue = new ResendingQueue(DAL.Repositories.UnsentMessageRepositoryFactory.Create());
            var firstSendingQueue = new FirstSendingQueue();

            var diagnosticEventQueue = DiagnosticEventQueueProvider.GetQueue();

            IMessageSender sender = CreateMessageSender(resendingQueue);

            CommunicationCheckerSettings settings = ChargePointSettingsProvider.Settings.CentralSystem.Client.CommunicationChecker;
            // The second argument is the charger reset interval, taken from
            // NoCommunicationResetInterval.
            var communicationChecker = new CentralSystemCommunicationChecker(
                settings.NoCommunicationEthernetResetInterval,
                settings.NoCommunicationResetInterval,
                settings.AfterChargingWaitInterval);

            IPrivilegeHelper privilegeHelper = PrivilegeHelperProvider.Instance;

            return new CommHandler(firstSendingQueue, resendingQueue, sender, drivers, diagnosticEventQueue, communicationChecker, privilegeHelper);
        }

        private static IMessageSender CreateMessageSender(IResendingQueue resendingQueue)
        {
            DAL.Repositories.IChargingSessionRepository chargingSessionRepository = DAL.Repositories.ChargingSessionRepositoryFactory.Create();
            DAL.Repositories.IUserIdentificationRepository userIdentificationRepository = DAL.Repositories.UserIdentificationRepositoryFactory.Create();
            DAL.Repositories.IChargingAuthorizationRepository chargingAuthorizationRepository = DAL.Repositories.ChargingAuthorizationRepositoryFactory.Create();
            var authorizationManager = new AuthorizationManager(userIdentificationRepository, chargingAuthorizationRepository);

            IMessageDispatcher messageDispatcher = MessageDispatcherFactory.Create();

            return new MessageSender(resendingQueue, messageDispatcher, authorizationManager, chargingSessionRepository, DiagnosticEventQueueProvider.GetQueue());
        }

        /// <summary>
        /// Replaces the cached instance. Reset clears it, so the next read of Instance rebuilds
        /// from current settings.
        /// </summary>
        public static void SetForTest(ICommHandler instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }

        private static readonly object _lockThis = new object();
        private static volatile ICommHandler _instance;
    }

    /// <summary>
    /// Every service call logs an error and returns null. Websocket start and stop do nothing, and
    /// CallsPrimaryServer reports true.
    /// </summary>
    class ErrorCentralSystemServiceAdapter : ICentralSystemServiceAdapter
    {
        public bool CallsPrimaryServer => true;

        public AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            _log.Error("No adapter was defined. Could not call Authorize.");
            return null;
        }

        public BootNotificationResponse BootNotification(BootNotificationRequest request)
        {
            _log.Error("No adapter was defined. Could not call BootNotification.");
            return null;
        }

        public DataTransferResponse DataTransfer(DataTransferRequest request)
        {
            _log.Error("No adapter was defined. Could not call DataTransfer.");
            return null;
        }

        public DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request)
        {
            _log.Error("No adapter was defined. Could not call DiagnosticsStatusNotification.");
            return null;
        }

        public FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request)
        {
            _log.Error("No adapter was defined. Could not call FirmwareStatusNotification.");
            return null;
        }

        public HeartbeatResponse Heartbeat(HeartbeatRequest request)
        {
            _log.Error("No adapter was defined. Could not call Heartbeat.");
            return null;
        }

        public MeterValuesResponse MeterValues(MeterValuesRequest request)
        {
            _log.Error("No adapter was defined. Could not call MeterValues.");
            return null;
        }

        public StatusNotificationResponse StatusNotification(StatusNotificationRequest request)
        {
            _log.Error("No adapter was defined. Could not call StatusNotification.");
            return null;
        }

        public TransactionStartedResponse TransactionStarted(TransactionStartedRequest request)
        {
            _log.Error("No adapter was defined. Could not call TransactionStarted.");
            return null;
        }

        public TransactionStoppedResponse TransactionStopped(TransactionStoppedRequest request)
        {
            _log.Error("No adapter was defined. Could not call TransactionStopped.");
            return null;
        }

        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            _log.Error("No adapter was defined. Could not inject chargePointServiceCore.");
        }

        public void StartWebsocketsCommunication()
        {
        }

        public void StopWebsocketsCommunication()
        {
        }

        private static readonly ILogger _log = LoggerFactory.CreateLogger();
    }
}
