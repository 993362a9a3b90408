/*
 * Keeps a WebSocket client connection alive in the background and routes messages over it. Connect
 * starts a long-running loop that opens a ClientWebSocket, wraps it in a Wire built from the
 * shared handler table, and publishes it in _wire. The loop then raises Connected and awaits the
 * wire's receive loop. When that returns, it clears _wire, raises Disconnected and retries after
 * _reconnectTimeout. Register fills the handler table, and Notify and Call send through whichever
 * wire is current, doing nothing useful while there is none; Close cancels the token that the
 * connect attempts and the retry wait both observe.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.Comm {
    public class Client : IDisposable {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Handlers keyed by action name; this same dictionary instance is handed to every wire
        /// NewWire creates.
        /// </summary>
        private readonly Dictionary<string, Wire.Handler> _handlers = new Dictionary<string, Wire.Handler>();
        private readonly ILogger _log;
        private readonly object _connectionLock = new object();
        private readonly string _loggerPrefix;
        private string LoggerName => _loggerPrefix + ".Client";

        /// <summary>
        /// Base64 of "identity:authKey", sent as a Basic Authorization header; it stays null unless
        /// both identity and authKey were given.
        /// </summary>
        private readonly string _authToken;
        private readonly string _subProtocol;
        private readonly TimeSpan _reconnectTimeout;
        private readonly TimeSpan? _keepAliveInterval;
        /// <summary>
        /// Set by the first Connect; Connect checks it only to tell whether the loop has already
        /// been started.
        /// </summary>
        private Task _connectionTask;

        private Uri _uri;
        /// <summary>
        /// Current wire, or null while disconnected; ReconnectLoop sets and clears it, so readers
        /// copy it to a local before checking and using it.
        /// </summary>
        private volatile Wire _wire;

        protected WireMessageLogger MessageLogger;

        public event EventHandler<ConnectedEventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        public bool IsConnected {
            get {
                try {
                    var wire = _wire;
                    return wire != null && wire.Connected;
                } catch {
                    return false;
                }
            }
        }

        public Client(Uri uri, string loggerPrefix, string identity = null, string authKey = null, string subProtocol = null, TimeSpan? reconnectTimeout = null, TimeSpan? keepAliveInterval = null, WireMessageLogger messageLogger = null) {
            _loggerPrefix = loggerPrefix;
            _log = LoggerFactory.CreateLogger(LoggerName);
            _uri = uri;

            if (identity != null && authKey != null) {
                _authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{identity}:{authKey}"));
            }
            _subProtocol = subProtocol;
            // Gap between connect attempts, and also the longest Connect waits for a live wire to
            // close; 5 seconds if not given.
            _reconnectTimeout = reconnectTimeout ?? TimeSpan.FromSeconds(5);
            _keepAliveInterval = keepAliveInterval;
            MessageLogger = messageLogger;
        }

        public void Dispose() {
            Close();
        }

        /// <summary>
        /// The action name is the request type's simple name, so types with the same name in
        /// different namespaces share one entry; registering again replaces the earlier handler.
        /// </summary>
        public void Register<TRequest, TResponse>(Func<Wire, TRequest, TResponse> func) {
            var action = typeof(TRequest).Name;
            Register<TRequest>(action, (wire, request) => func(wire, (TRequest)request));
        }

        protected void Register<TRequest>(string action, Func<Wire, object, object> func) {
            _handlers[action] = new Wire.Handler(typeof(TRequest), func);
        }

        public Task Notify(object request) {
            return Notify(request.GetType().Name, request);
        }

        private Task Notify(string action, object request) {
            var wire = _wire;
            if (wire != null) {
                return wire.Notify(action, request);
            }
            // No wire: the message is dropped and the task completes at once.
            return Task.CompletedTask;
        }

        /// <summary>
        /// With no current wire this completes with null without sending anything; the default
        /// timeout passes a zero TimeSpan on to the wire.
        /// </summary>
        public Task<TResponse> Call<TResponse>(object request, TimeSpan timeout = default) where TResponse : class {
            return Call<TResponse>(request.GetType().Name, request, timeout);
        }

        protected Task<TResponse> Call<TResponse>(string action, object request, TimeSpan timeout) where TResponse : class {
            var wire = _wire;
            return wire == null ? Task.FromResult<TResponse>(null) : wire.Call<TResponse>(action, request, timeout);
        }

        public void Connect(Uri uri = null) {
            lock (_connectionLock) {
                if (uri != null) {
                    _uri = uri;
                }
                // The first call starts the loop; later calls close the live wire instead.
                if (_connectionTask == null) {
                    _connectionTask = Task.Factory.StartNew(ReconnectLoop, TaskCreationOptions.LongRunning);
                }
                else {
                    if (_wire == null) return;
                    try {
                        using (var cancellation = new CancellationTokenSource(_reconnectTimeout)) {
                            // Waits at most _reconnectTimeout for the close; a timeout or failure
                            // is swallowed below.
                            _wire?.Close(cancellation.Token).Wait(cancellation.Token);
                        }
                    } catch {
                        // Doesn't matter, we'll terminate the underlying socket.
                    }
                }
            }
        }

        public void Close() {
            // Only requests cancellation; ReconnectLoop sees it through the token given to
            // ConnectAsync and the receive loop, and through the retry wait.
            _cancellation.Cancel();
        }

        /// <summary>
        /// Override point for subclasses that need a specialised wire; the base passes no remote
        /// address.
        /// </summary>
        protected virtual Wire NewWire(Dictionary<string, Wire.Handler> handlers, ClientWebSocket socket, WireMessageLogger messageLogger) {
            return new Wire(handlers, socket, null, LoggerName, null, messageLogger);
        }

        private async void ReconnectLoop() {
            // The loop takes ownership of the client's cancellation source and disposes it when it
            // exits.
            using (var cancellation = _cancellation) {
                do {
                    try {
                        using (var newSocket = new ClientWebSocket()) {
                            if (_authToken != null) {
                                newSocket.Options.SetRequestHeader("Authorization", "Basic " + _authToken);
                            }
                            if (_subProtocol != null) {
                                newSocket.Options.AddSubProtocol(_subProtocol);
                            }
                            if (_keepAliveInterval != null) {
                                newSocket.Options.KeepAliveInterval = _keepAliveInterval.Value;
                            }
                            // Reads _uri at each attempt, so a uri passed to a later Connect takes
                            // effect on the next reconnection.
                            await newSocket.ConnectAsync(_uri, _cancellation.Token);

                            using (var newWire = NewWire(_handlers, newSocket, MessageLogger)) {
                                // Published before Connected fires so handlers can already Notify
                                // or Call through the client.
                                _wire = newWire;

                                try {
                                    // A throwing handler is logged and does not stop the
                                    // connection from running.
                                    Connected?.Invoke(this, new ConnectedEventArgs(newWire));
                                } catch (Exception exception) {
                                    _log.Error(exception, "Error in Connected handler");
                                }

                                await newWire.ReceiveLoopAsync(_cancellation.Token);

                                // Cleared before Disconnected, so callers stop reaching a wire
                                // that is disposed with its socket when these using blocks end.
                                _wire = null;

                                try {
                                    Disconnected?.Invoke(this, new DisconnectedEventArgs(newWire));
                                } catch (Exception exception) {
                                    _log.Error(exception, "Error in Disconnected handler");
                                }
                            }
                        }
                    } catch (Exception exception) {
                        // Connect failures and receive errors are logged at verbose level only;
                        // the loop then waits and retries.
                        _log.Verbose("Cannot connect to `{0}`: {1}", _uri, exception.Message);
                    }
                } while (!_cancellation.Token.WaitHandle.WaitOne(_reconnectTimeout));
            }
        }
    }
}
