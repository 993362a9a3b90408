/*
 * Sends OCPP calls to the central system through the dispatcher, with daily rate limits, a
 * resending queue for failures, and transaction bookkeeping. Prepare stamps each call with the
 * elapsed time, applies the Authorize and event limits, and then either puts the call on the
 * resending queue or returns FirstQueue so the caller sends it through SendFirstQueued.
 * ResendQueued later retries calls obtained through PeekQueued. Both send paths hold _sendLock,
 * fill in backend transaction ids before sending, update caches and session records after success,
 * and turn exceptions into CallStatus values through ToCallStatusError, which holds back repeated
 * error logs. A timer resets both counters every day.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets;
using Zenvibex.Charging.ChargePoint.Comm.Vendor;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    internal class MessageSender : IMessageSender
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly CentralSystemCommunicationSettings _settings;
        private readonly IResendingQueue _resendingQueue;
        private readonly IAuthorizationManager _authorizationManager;
        private readonly IChargingSessionRepository _chargingSessionRepository;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;
        private readonly IMessageDispatcher _messageDispatcher;

        /// <summary>
        /// Last status reported for connector 0 by a StatusNotification passing through Prepare. It
        /// is reused as the status in the limit notice and in the LocalListConflict notice, and
        /// stays at its default until such a notification arrives.
        /// </summary>
        private ChargePointStatus _currentStatus;
        /// <summary>
        /// Monotonic clock started in the constructor. Call timestamps are its Elapsed values, so
        /// the age check in SendFirstQueued is not affected by changes to the wall clock.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Held by SendFirstQueued and ResendQueued, so these two paths never dispatch at the same
        /// time. SendBootNotification and SendHeartbeat do not take it.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Authorize and event counts since the last daily reset, each guarded by its own lock.
        /// Prepare compares them against the MaxAuthorizeCounter and MaxEventCounter settings.
        /// </summary>
        private int _authorizeCounter;
        private int _eventCounter;
        private readonly object _authorizeCounterLock = new object();
        private readonly object _eventCounterLock = new object();
        /// <summary>
        /// One tracker shared by all error conversions, so an identical error keeps being
        /// suppressed across different send paths.
        /// </summary>
        private readonly CommunicationError _lastCommError = new CommunicationError();

        public MessageSender(
            IResendingQueue resendingQueue, 
            IMessageDispatcher messageDispatcher,
            IAuthorizationManager authorizationManager,
            IChargingSessionRepository chargingSessionRepository,
            IDiagnosticEventQueue diagnosticEventQueue)
        {
            _settings = ChargePointSettingsProvider.Settings.CentralSystem;
            _resendingQueue = resendingQueue;
            _authorizationManager = authorizationManager;
            _chargingSessionRepository = chargingSessionRepository;
            _diagnosticEventQueue = diagnosticEventQueue;
            _messageDispatcher = messageDispatcher;

            void ResetCounters(DateTime time)
            {
                _log.Info("Resetting authorize and event counters.");
                lock (_authorizeCounterLock) { _authorizeCounter = 0; }
                lock (_eventCounterLock) { _eventCounter = 0; }
            }

            // Runs ResetCounters with a period of one day; AlignedTimer decides exactly when each
            // run falls.
            var resetCountersTimer = new AlignedTimer(ResetCounters);
            resetCountersTimer.Start(TimeSpan.FromDays(1));
            _stopwatch.Start();
        }

        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            _messageDispatcher.InjectChargePointServiceCore(chargePointServiceCore);
        }

        public void StartWebsocketsCommunication()
        {
            _messageDispatcher.StartWebsocketsCommunication();
        }

        public void StopWebsocketsCommunication()
        {
            _messageDispatcher.StopWebsocketsCommunication();
        }

        /// <summary>
        /// Returns Enqueued when the call was put on the resending queue and FirstQueue when the
        /// caller should send it with SendFirstQueued. A limit result means the call was neither
        /// queued nor sent.
        /// </summary>
        public CallStatus Prepare(ICall call, bool forceQueue)
        {
            // SendFirstQueued compares this stamp against FirstSendingTimeout to decide whether
            // the call is still fresh enough to send directly.
            call.Timestamp = _stopwatch.Elapsed;

            if (call is AuthorizeCall)
            {
                lock (_authorizeCounterLock)
                {
                    // Worked example with MaxAuthorizeCounter 10: calls 1 to 10 pass. The 11th
                    // raises the counter to 11 and returns LimitReachedNotification, so the caller
                    // hears once that the limit was just crossed. From the 12th call on, the
                    // counter stays at 11 and every call is refused with LimitReached and a
                    // diagnostic event.
                    if (_authorizeCounter > _settings.Client.MaxAuthorizeCounter)
                    {
                        GenerateDiagnosticEvent(EventTypeEnum.MaxAuthorizeLimitReached, "");
                        return CallStatus.LimitReached;
                    }

                    ++_authorizeCounter;

                    if (_authorizeCounter > _settings.Client.MaxAuthorizeCounter)
                    {
                        return CallStatus.LimitReachedNotification;
                    }
                }
            }
            else if (call is StatusNotificationCall statusNotificationCall)
            {
                // Connector 0 stands for the whole charge point in OCPP, so only its status is
                // remembered for the notices built here.
                if (statusNotificationCall.Request.ConnectorId == 0)
                {
                    _currentStatus = statusNotificationCall.Request.Status;
                }

                // With ObeyOcppNotificationRules set, every StatusNotification goes to the
                // resending queue and is not counted. Otherwise only notifications carrying a
                // VendorErrorCode count against MaxEventCounter, with the same pass, notify and
                // refuse steps as Authorize.
                if (_settings.Client.ObeyOcppNotificationRules)
                {
                    forceQueue = true;
                }
                else if (statusNotificationCall.Request.VendorErrorCode != null)
                {
                    lock (_eventCounterLock)
                    {
                        if (_eventCounter > _settings.Client.MaxEventCounter)
                        {
                            GenerateDiagnosticEvent(EventTypeEnum.MaxEventLimitReached, "");
                            return CallStatus.LimitReached;
                        }

                        ++_eventCounter;

                        if (_eventCounter > _settings.Client.MaxEventCounter)
                        {
                            return CallStatus.LimitReachedNotification;
                        }
                    }
                }
            }

            // WakeUp follows Enqueue so the queue processing can pick the call up; the caller must
            // not also send it.
            if (forceQueue)
            {
                _resendingQueue.Enqueue(call);
                _resendingQueue.WakeUp();
                return CallStatus.Enqueued;
            }

            return CallStatus.FirstQueue;
        }

        /// <summary>
        /// Sends a call that Prepare marked FirstQueue. Every failure puts the call on the
        /// resending queue, with one exception: a ProtocolError that pushes NumRetries past the
        /// limit drops the call.
        /// </summary>
        public CallStatus SendFirstQueued(ICall call)
        {
            lock (_sendLock)
            {
                try
                {
                    // A stale call is queued instead of sent. With a 30 s timeout, a call stamped
                    // at 100 s and checked at 131 s fails the test (100 < 101) and is enqueued. No
                    // WakeUp is issued here, unlike in Prepare.
                    if (call.Timestamp < _stopwatch.Elapsed - _settings.Client.FirstSendingTimeout)
                    {
                        // put it in queue but continue with sending anything else
                        _resendingQueue.Enqueue(call);
                        return CallStatus.Enqueued;
                    }

                    // Fails when the call's session has no backend transaction id yet. The call is
                    // queued anyway, and ResendQueued drops it if the id is still missing when it
                    // is retried.
                    if (!UpdateTransactionBeforeSending(call))
                    {
                        _resendingQueue.Enqueue(call);
                        return CallStatus.InvalidTransaction;
                    }

                    // Secondary servers get a copy only on a call's first attempt (NumRetries 0),
                    // so retries are not sent to them again.
                    if (_messageDispatcher.Dispatch(call, call.NumRetries == 0))
                    {
                        UpdateTransactionAfterSending(call);
                        return CallStatus.Succeeded;
                    }
                    else
                    {
                        _resendingQueue.Enqueue(call);
                        return CallStatus.NoResponse;
                    }
                }
                catch (Exception ex)
                {
                    var result = ToCallStatusError(ex);
                    if (result == CallStatus.ProtocolError)
                    {
                        // Only protocol errors count toward NumRetries here. Once the count
                        // exceeds Client.NumRetries the call is not requeued, and for a
                        // StartTransaction every queued message of its charging session is deleted
                        // as well. Other error kinds requeue the call without counting an attempt.
                        ++call.NumRetries;

                        if (call.NumRetries > _settings.Client.NumRetries)
                        {
                            if (call is StartTransactionCall startTransactionCall)
                            {
                                _resendingQueue.DeleteSessionMessages(startTransactionCall.ChargingSessionId.Value);
                            }
                        }
                        else
                        {
                            _resendingQueue.Enqueue(call);
                        }
                    }
                    else
                    {
                        _resendingQueue.Enqueue(call);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Builds an OtherError notification for connector 0 with vendor error code
        /// "MessageLimitReached" and the last known status. It is wrapped in a DataTransfer when
        /// that vendor message is enabled in settings, and sent straight through SendFirstQueued
        /// without going through Prepare or its counters.
        /// </summary>
        public CallStatus SendLimitReachedNotification()
        {
            var now = DateTime.UtcNow;
            var request = new StatusNotificationRequest
            {
                ConnectorId = 0,
                ErrorCode = ChargePointErrorCode.OtherError,
                Status = _currentStatus,
                VendorId = "Zenvibex",
                VendorErrorCode = "MessageLimitReached",
                Timestamp = now
            };

            ICall call;
            if (_settings.VendorMessages.Contains(VendorMessageEnum.IxsatecTapDataTransfer))
            {
                call = new DataTransferCall
                {
                    Request = IxsatecInfo.GenerateRequest(request)
                };
            }
            else
            {
                call = new StatusNotificationCall
                {
                    Request = request
                };
            }

            // A fresh stamp makes sure the FirstSendingTimeout check in SendFirstQueued lets the
            // notice through.
            call.Timestamp = _stopwatch.Elapsed;
            return SendFirstQueued(call);
        }

        public ICall PeekQueued()
        {
            return _resendingQueue.Peek();
        }

        /// <summary>
        /// Retries a call obtained through PeekQueued. PopIfEqual removes it from the queue only on
        /// success, when the backend transaction id is missing, or when retries run out. A call
        /// that gets no response stays queued unchanged.
        /// </summary>
        public CallStatus ResendQueued(ICall call)
        {
            lock (_sendLock)
            {
                try
                {
                    if (!UpdateTransactionBeforeSending(call))
                    {
                        _resendingQueue.PopIfEqual(call);
                        _log.Warn("Dropped message #{0} of type {1} for charging session #{2} because no backend session id has been received",
                                  call.CallId, call.Type, call.ChargingSessionId);
                        return CallStatus.InvalidTransaction;
                    }

                    if (_messageDispatcher.Dispatch(call, call.NumRetries == 0))
                    {
                        UpdateTransactionAfterSending(call);
                        _resendingQueue.PopIfEqual(call);
                        return CallStatus.Succeeded;
                    }
                    else
                    {
                        // With ObeyOcppNotificationRules set, a send without response also calls
                        // TrimStatusNotifications(1) on the queue.
                        if (_settings.Client.ObeyOcppNotificationRules)
                        {
                            _resendingQueue.TrimStatusNotifications(1);
                        }

                        return CallStatus.NoResponse;
                    }
                }
                catch (Exception ex)
                {
                    // Here every exception counts as an attempt, not only protocol errors. With
                    // NumRetries 3, the fourth counted failure removes the call, and earlier
                    // failures store the new count through UpdateNumRetries. Counts already added
                    // by SendFirstQueued are included.
                    ++call.NumRetries;
                    if (call.NumRetries > _settings.Client.NumRetries)
                        _resendingQueue.PopIfEqual(call);
                    else
                        _resendingQueue.UpdateNumRetries(call);
                    _log.Error(ex, "ResendQueued: {0} returning Error", call.GetType().Name);
                    return ToCallStatusError(ex);
                }
            }
        }

        /// <summary>
        /// Sent directly, without _sendLock, the resending queue or transaction updates; a failure
        /// only becomes the status returned to the caller.
        /// </summary>
        public CallStatus SendBootNotification(ICall call)
        {
            try
            {
                if (_messageDispatcher.Dispatch(call, call.NumRetries == 0))
                {
                    return CallStatus.Succeeded;
                }
                else
                {
                    return CallStatus.NoResponse;
                }
            }
            catch (Exception e)
            {
                return ToCallStatusError(e);
            }
        }

        public CallStatus SendHeartbeat(out DateTime serverTime)
        {
            try
            {
                var heartbeatCall = new HeartbeatCall();
                var success = _messageDispatcher.Dispatch(heartbeatCall, heartbeatCall.NumRetries == 0);
                // serverTime is the server's CurrentTime when a response arrived, and
                // default(DateTime) otherwise, including on an exception.
                serverTime = heartbeatCall.Response?.CurrentTime ?? default;

                if (success)
                {
                    return CallStatus.Succeeded;
                }
                else
                {
                    return CallStatus.NoResponse;
                }
            }
            catch (Exception ex)
            {
                serverTime = default;
                return ToCallStatusError(ex);
            }
        }

        /// <summary>
        /// Turns a send exception into a CallStatus. Anything not matched ends as ProtocolError,
        /// which is the only status that SendFirstQueued counts toward retries. Logging for
        /// repeated, similar errors is skipped through _lastCommError.
        /// </summary>
        private CallStatus ToCallStatusError(Exception ex)
        {
            // when message is similar, no log is written, else we print information
            var isSimilarCommError = _lastCommError.IsSimilar(ex);
            switch (ex)
            {
                case WebException webEx:
                    // WebException statuses not listed below are logged and fall through to
                    // ProtocolError.
                    switch (webEx.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.ConnectionClosed:
                            return CallStatus.ConnectFailure;

                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return CallStatus.DnsResolutionFailed;

                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            return CallStatus.TlsError;

                        case WebExceptionStatus.Timeout:
                            return CallStatus.NoResponse;

                        case WebExceptionStatus.ProtocolError:
                            return CallStatus.ProtocolError;

                        default:
                            if (!isSimilarCommError)
                            {
                                _log.Warn("WebException: No conversion logic for converting {0} to CallStatus. Will convert to ProtocolError", webEx.Status);
                            }
                            break;
                    }
                    break;

                case WebSocketException wsEx:
                    if (!isSimilarCommError) 
                    {
                        _log.Error(wsEx, "Received WebSocketException with Code {0}", wsEx.WebSocketErrorCode);
                    }                    
                    // Success and any code not listed below fall through to ProtocolError after
                    // the exception has been logged.
                    switch (wsEx.WebSocketErrorCode)
                    {
                        case WebSocketError.Success:
                            { break; }

                        case WebSocketError.InvalidMessageType:
                        case WebSocketError.UnsupportedVersion:
                        case WebSocketError.UnsupportedProtocol:
                        case WebSocketError.HeaderError:
                            return CallStatus.ProtocolError;

                        case WebSocketError.Faulted:
                        case WebSocketError.NativeError:
                        case WebSocketError.NotAWebSocket:
                        case WebSocketError.ConnectionClosedPrematurely:
                        case WebSocketError.InvalidState:
                            return CallStatus.ConnectFailure;

                        default:
                            if (!isSimilarCommError)
                            {
                                _log.Warn("WebSocketException: No conversion logic for converting {0} to CallStatus. Will convert to ProtocolError", wsEx.ErrorCode);
                            }
                            break;
                    }
                    break;

                case WebSocketResponseTimeoutException wsRespEx:
                    if (!isSimilarCommError)
                    {
                        _log.Error("WebSocketResponseTimeoutException: {0}", wsRespEx.Message);
                    }
                    return CallStatus.NoResponse;

                case WebSocketOcppViolationException wsProtocolEx:
                    if (!isSimilarCommError)
                    {
                        _log.Error("WebSocketOcppViolationException: {0}", wsProtocolEx.Message);
                    }
                    return CallStatus.ProtocolError;

                case SocketException sockEx:
                    // Apart from the two codes handled here, every other socket error is logged
                    // and still treated as ConnectFailure.
                    if (sockEx.ErrorCode == 11001)
                    {
                        // Name resolution failure
                        return CallStatus.DnsResolutionFailed;
                    }
                    else if (sockEx.ErrorCode == 10051)
                    {
                        // A socket operation was attempted to an unreachable network.
                        return CallStatus.ConnectFailure;
                    }
                    else
                    {
                        if (!isSimilarCommError)
                        {
                            _log.Error(sockEx, "Unrecognized SocketException ErrorCode: {0} NativeErrorCode: {1} Message: {2}", sockEx.ErrorCode, sockEx.NativeErrorCode, sockEx.Message);
                        }
                        return CallStatus.ConnectFailure;
                    }

                // A plain TimeoutException becomes ConnectFailure, whereas WebException timeouts
                // and WebSocketResponseTimeoutException become NoResponse.
                case TimeoutException timeEx:
                    if (!isSimilarCommError)
                    {
                        _log.Error(timeEx, "TimeoutException will be converted to ConnectFailure");
                    }
                    return CallStatus.ConnectFailure;

                default:
                    if (!isSimilarCommError)
                    {
                        _log.Warn(ex, "Unrecognized type of exception. This will be converted to ProtocolError!");
                    }
                    break;
            }
            return CallStatus.ProtocolError;
        }


        // performs follow-up operations after a call has been sent successfully
        private void UpdateTransactionAfterSending(ICall call)
        {
            switch (call)
            {
                case AuthorizeCall authorizeCall:
                    _authorizationManager.UpdateAuthorizationCache(
                        authorizeCall.Response.IdTagInfo,
                        authorizeCall.Request.IdTag,
                        authorizeCall.UserIdentificationType);
                    break;

                // Stores the backend transaction id for the local session, so that later
                // StopTransaction and MeterValues calls can be filled in by
                // UpdateTransactionBeforeSending.
                case StartTransactionCall startTransactionCall:
                    var chargingSessionId = startTransactionCall.ChargingSessionId.Value;
                    var request = startTransactionCall.Request;
                    var response = startTransactionCall.Response;

                    _chargingSessionRepository.UpdateChargingSessionBackendTransaction(chargingSessionId, response.BackendTransactionId);

                    // When the local white list disagrees with the server's verdict for this
                    // IdTag, a LocalListConflict notification for connector 0 is queued. It keeps
                    // the original call's timestamp and is queued without WakeUp.
                    if (!_authorizationManager.DoesWhiteListMatchRemote(response.IdTagInfo.Status, request.IdTag))
                    {
                        var statusCall = new StatusNotificationCall
                        {
                            Request = new StatusNotificationRequest
                            {
                                ConnectorId = 0,
                                ErrorCode = ChargePointErrorCode.LocalListConflict,
                                Status = _currentStatus,
                                Timestamp = DateTime.UtcNow
                            },
                            Timestamp = call.Timestamp
                        };

                        _resendingQueue.Enqueue(statusCall);
                    }

                    if (startTransactionCall.UserIdentificationType.HasValue && startTransactionCall.Request.IdTag != null && startTransactionCall.Response.IdTagInfo != null)
                        _authorizationManager.UpdateAuthorizationCache(
                            response.IdTagInfo,
                            request.IdTag,
                            startTransactionCall.UserIdentificationType.Value);
                    break;

                case StopTransactionCall stopTransactionCall:
                    if (stopTransactionCall.Request.IdTag != null && stopTransactionCall.Response.IdTagInfo != null)
                    {
                        _authorizationManager.UpdateAuthorizationCache(
                            stopTransactionCall.Response.IdTagInfo,
                            stopTransactionCall.Request.IdTag,
                            stopTransactionCall.UserIdentificationType);
                    }
                    break;

                default:
                    // do nothing
                    break;
            }
        }

        // If charging session exists but has no backend session then there's no more that can be done about it
        // so return false. Attempt to fix StopTransaction and MeterValues messages and return true
        private bool UpdateTransactionBeforeSending(ICall call)
        {
            switch (call)
            {
                // A StopTransaction needs both a local session id and a stored backend id; if
                // either is missing the call is rejected. Otherwise the request's
                // BackendTransactionId is overwritten with the stored value.
                case StopTransactionCall st:
                    if (!st.ChargingSessionId.HasValue)
                        return false;

                    var backedSessId = _chargingSessionRepository.GetBackendTransactionId(st.ChargingSessionId.Value);
                    if (!backedSessId.HasValue)
                        return false;

                    st.Request.BackendTransactionId = backedSessId.Value;
                    break;

                // A MeterValues call without a session is sent with no transaction id. With a
                // session, it needs a stored backend id, just like StopTransaction.
                case MeterValuesCall mv:
                    if (!mv.ChargingSessionId.HasValue)
                    {
                        mv.Request.BackendTransactionId = null;
                    }
                    else
                    {
                        var mvBackendSessionId = _chargingSessionRepository.GetBackendTransactionId(mv.ChargingSessionId.Value);
                        if (!mvBackendSessionId.HasValue)
                            return false;
                        mv.Request.BackendTransactionId = mvBackendSessionId.Value;
                    }
                    break;

                // Other call types carry no transaction id to fill in and always pass.
                default:
                    break;
            }

            return true;
        }

        private void GenerateDiagnosticEvent(EventTypeEnum eventType, string details)
        {
            _diagnosticEventQueue.EnqueueOtherEvent(eventType, details);
        }

        // This class tracks the status and type of communication errors
        private class CommunicationError
        {
            private Exception LastException;
            /// <summary>
            /// Length of the suppression window; the constructor's log message reports it in
            /// minutes.
            /// </summary>
            private TimeSpan RetainOldError = TimeSpan.FromMinutes(15);
            private Stopwatch Stopwatch = new Stopwatch();
            private object _lockThis = new object();

            public CommunicationError()
            {
                _log.Info("Communication errors will be logged only every {0} minutes unless a new (different) error appears. " +
                          "This is to avoid unnecessary logs. If you wish to log every error, turn on Verbose logs.", RetainOldError.TotalMinutes);
            }
            /// <summary>
            /// Returns true only when an exception of the same type and message as the remembered
            /// one arrives less than 15 minutes after that one was remembered. Repeats do not
            /// extend the window, so an identical error every minute is logged at minutes 0, 15, 30
            /// and so on. A different error is remembered at once and restarts the window.
            /// </summary>
            public bool IsSimilar(Exception ex)
            {
                lock (_lockThis)
                {
                    // VerboseLogging is enabled
                    if (_log.LoggingLevel == LoggingLevel.Verbose)
                    {
                        return false;
                    }

                    if (!Stopwatch.IsRunning)
                    {
                        Stopwatch.Start();
                    }

                    // If this is the first time that an exception occurs, save it, return false and log it
                    if (LastException == null)
                    {
                        LastException = ex;
                        return false;
                    }

                    TimeSpan ElapsedTime = Stopwatch.Elapsed;
                    bool IsSameMessages = ex.Message == LastException.Message;
                    bool IsSameType = ex.GetType() == LastException.GetType();

                    // if a similar error occured before within a limited time, return true 
                    if ((ElapsedTime < RetainOldError) && IsSameMessages && IsSameType)
                    {
                        return true;
                    }

                    // else it returns false (and logs it)
                    LastException = ex;
                    Stopwatch.Reset();
                    Stopwatch.Start();
                    return false;
                }
            }
        }
    }
}
