/*
 * Adapts the generic WebSocket Client to OCPP JSON. Incoming-request handlers and outgoing calls
 * are keyed by the OcppAction name. Each connection gets an OcppWire that parses frames with the
 * injected JsonSerializer, and every sent or received frame goes to a verbose log.
 */
using System;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Comm.OcppJson;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    /// <summary>
    /// Base implementation of OCPP JSON WebSocket client
    /// </summary>
    internal class OcppClient : Client
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        readonly JsonSerializer _serializer;

        public OcppClient(
            Uri uri,
            string loggerPrefix, string identity, string authKey, string subProtocol,
            TimeSpan? reconnectTimeout, TimeSpan? keepAliveInterval,
            JsonSerializer serializer)

            : base(uri, loggerPrefix, identity, authKey, subProtocol, reconnectTimeout,
                keepAliveInterval, null)
        {
            _serializer = serializer;
            // Every frame the wire reports is routed to OcppMessageLogger; NewWire hands this
            // property, not its own argument, to each OcppWire.
            MessageLogger = new WireMessageLogger(OcppMessageLogger);
        }

        private static void OcppMessageLogger(string message, bool isIncoming)
        {
            // Any exception from logging is swallowed, so a logger error never propagates into
            // sending or receiving.
            try
            {
                _log.Verbose(
                    "{0}: {1}",
                    isIncoming ? "Received" : "Sent",
                    message);
            }
            catch { /* do nothing */ }
        }

        public void Register<TRequest, TResponse>(OcppAction action, Func<TRequest, TResponse> func)
        {
            // The untyped handler ignores its first argument and casts the request object, so a
            // request of another type throws InvalidCastException.
            base.Register<TRequest>(action.ToString(), (_, request) => func((TRequest)request));
        }

        public Task<TResponse> Call<TResponse>(OcppAction action, object message, TimeSpan timeout) where TResponse : class
        {
            return base.Call<TResponse>(action.ToString(), message, timeout);
        }

        protected override Wire NewWire(
            System.Collections.Generic.Dictionary<string, Wire.Handler> handlers, 
            System.Net.WebSockets.ClientWebSocket socket,
            WireMessageLogger messageLogger)
        {
            // Each wire gets a null remote address, and the handlers dictionary is passed through
            // unchanged.
            return new OcppWire(socket, null, handlers, _serializer, MessageLogger);
        }
    }
}
