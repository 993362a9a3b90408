/*
 * Gives callers a blocking request and reply exchange with the central system over an OCPP web
 * socket. The socket passed in holds all connection state, and the start and stop methods map
 * directly to its connect and close. Each send logs the request before it goes out. It waits on
 * the socket's task, turns a timeout into a reconnect plus a timeout exception, and turns a comm
 * fault into an OCPP violation exception. How much detail is logged depends on the logger's level.
 * A static factory builds the sender and socket from the charge point settings, unless a test
 * instance has been set.
 */
using System;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Comm.OcppJson;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    /// <summary>
    /// The socket is the only instance state, and every public method delegates to it.
    /// </summary>
    internal class OcppMessageSender: IOcppMessageSender
    {
        static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Numeric logger levels: 7 and above logs full request bodies, 6 logs only the action and
        /// timeout.
        /// </summary>
        private const int TraceLoggingLevel = (int)LoggingLevel.Trace;
        private const int VerboseLoggingLevel = (int)LoggingLevel.Verbose;

        private readonly IOcppWebSocket _webSocket;

        /// <summary>
        /// A null socket is not rejected here; it fails with NullReferenceException on first use.
        /// </summary>
        public OcppMessageSender(IOcppWebSocket webSocket)
        {
            _webSocket = webSocket;
        }

        /// <summary>
        /// The sender keeps no reference to the core; only the socket receives it.
        /// </summary>
        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            _webSocket.InjectChargePointServiceCore(chargePointServiceCore);
        }

        public void StartWebsocketsCommunication()
        {
            _webSocket.Connect();
        }

        public void StopWebsocketsCommunication()
        {
            _webSocket.Close();
        }

        /// <summary>
        /// The class constraint lets a missing reply come back as null instead of a default struct
        /// value.
        /// </summary>
        public TResponse SendMessageToCentre<TResponse>(OcppAction ocppAction, object request, TimeSpan timeout) where TResponse : class
        {
            try
            {
                TraceBeforeSending(ocppAction, request, timeout);

                TResponse response;
                try
                {
                    // .Result blocks the caller until the reply, the timeout or a fault, and wraps
                    // failures in AggregateException.
                    response = _webSocket.Send<TResponse>(ocppAction, request, timeout).Result;
                }
                catch (AggregateException e) when (e.InnerException is TimeoutException te)
                {
                    // A timeout triggers a reconnect before the timeout exception is raised to the
                    // caller.
                    _webSocket.Connect();
                    // If the reconnect itself throws, that exception replaces the timeout
                    // exception and reaches the outer catch instead.
                    throw new WebSocketResponseTimeoutException(te.Message);
                }
                catch (AggregateException e) when (e.InnerException is CommFaultException ce)
                {
                    LogOnError(ocppAction, request, ce.Message);
                    // Only the fault's message is carried into the new exception, not the fault
                    // code.
                    throw new WebSocketOcppViolationException(ce.Message);
                }
                // A null response is returned to the caller rather than thrown; it is logged as
                // "Not connected".
                if (response == null)
                {
                    LogOnError(ocppAction, request, "Not connected");
                }
                else
                {
                    TraceAfterSuccess(ocppAction, response);
                }
                return response;
            }
            catch (Exception e)
            {
                // The logged text is prefixed with the exception type, e.g.
                // "WebSocketResponseTimeoutException: " followed by the message.
                LogOnError(ocppAction, request, e.GetType().Name + ": " + e.Message);
                // Every failure, including the wrapped timeout and violation exceptions, is logged
                // once more here and rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// Below the verbose level nothing is logged before sending.
        /// </summary>
        private static void TraceBeforeSending(OcppAction ocppAction, object request, TimeSpan timeout)
        {
            // Serialising the request costs time, so it happens only at trace level.
            if ((int)_log.LoggingLevel >= TraceLoggingLevel)
            {
                // A null request is logged as the text "null" because it is not passed to the
                // serializer.
                var json = request == null ? "null" : JsonHelper.Serialize(request);
                _log.Verbose(
                    "OcppMessageSender enqueued request with timeout {0}\n" +
                    "OcppAction: {1}\n" +
                    "Request type: {2}\n" +
                    "Request: {3}",
                    timeout, ocppAction, request?.GetType().Name, json);
            }
            else if ((int)_log.LoggingLevel >= VerboseLoggingLevel)
            {
                _log.Debug(
                    "OcppMessageSender enqueued request with timeout {0}\nOcppAction: {1}",
                    timeout, ocppAction);
            }
        }

        /// <summary>
        /// Called only with a non-null response, so the whole reply is serialised whenever the
        /// level allows.
        /// </summary>
        private static void TraceAfterSuccess(OcppAction ocppAction, object response)
        {
            if ((int)_log.LoggingLevel >= VerboseLoggingLevel)
            {
                var json = response == null ? "null" : JsonHelper.Serialize(response);
                // Logged at Verbose although the gate is the debug level.
                _log.Verbose(
                    "OcppMessageSender received response \nOcppAction: {0}\nOcppMessage response: {1}",
                    ocppAction, json);
            }
        }

        /// <summary>
        /// The error text comes from the caller: a fault message, "Not connected", or the type and
        /// message of a caught exception.
        /// </summary>
        private static void LogOnError(OcppAction ocppAction, object request, string error)
        {
            if ((int)_log.LoggingLevel >= VerboseLoggingLevel)
            {
                var json = request == null ? "null" : JsonHelper.Serialize(request);
                _log.Verbose(
                    "ERROR OcppMessageSender sent request\n" +
                    "OcppAction: {0}\n" +
                    "Request type: {1}\n" +
                    "Request: {2}\n" +
                    "Error: {3}",
                    ocppAction, request?.GetType().Name, json, error);
            }
        }
    }

    public static class OcppMessageSenderFactory
    {
        /// <summary>
        /// Returns the test instance, if one is set, before reading any settings, so a test needs
        /// no configuration.
        /// </summary>
        public static IOcppMessageSender Create(string baseServerUrl, string chargePointIdentity, Ocpp16ChargePointServiceAdapter adapter)
        {
            // A test instance set through SetForTest replaces the real sender until Reset is
            // called.
            if (_testInstance != null)
                return _testInstance;

            // Settings are read on every Create call, so a changed setting affects only senders
            // created afterwards.
            var settings = ChargePointSettingsProvider.Settings;
            var serverUrl = GetServerUrl(baseServerUrl, chargePointIdentity);
            var authKey = settings.CentralSystem.Client.AuthorizationKey;
            var reconnectTimeout = settings.CentralSystem.Client.ConnectionTimeOut;
            var keepAliveTimeout = settings.CentralSystem.Client.WebSocketPingInterval;

            var serializer = OcppJsonSerializerProvider.GetSerializer();

            // An empty authorization key is passed as null, so the socket sees a single value
            // meaning no key.
            return new OcppMessageSender(new OcppWebSocket(
                serverUrl, chargePointIdentity, string.IsNullOrEmpty(authKey) ? null : authKey, reconnectTimeout,
                    keepAliveTimeout, serializer, adapter));
        }

        private static string GetServerUrl(string baseServerUrl, string chargeBoxIdentity)
        {
            return baseServerUrl.EndsWith('/') ? 
                $"{baseServerUrl}{chargeBoxIdentity}" : 
                $"{baseServerUrl}/{chargeBoxIdentity}";
        }

        #region Test instance

        /// <summary>
        /// The field is static, so a test instance applies to every Create call in the process
        /// until Reset.
        /// </summary>
        private static IOcppMessageSender _testInstance;
        public static void SetForTest(IOcppMessageSender testInstance) => _testInstance = testInstance;
        public static void Reset() => _testInstance = null;

        #endregion
    }
}
