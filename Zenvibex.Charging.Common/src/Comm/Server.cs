/*
 * Accepts WebSocket connections on an HttpListener prefix and serves each one through its own
 * Wire, using a shared handler table. Serve starts the listener and a long-running accept loop.
 * Each accepted socket is handed to LaunchWire on the thread pool, which records the wire under
 * the client's IP address and runs its receive loop until it ends. LaunchWire then removes the
 * wire and raises Disconnected. Broadcast notifies every recorded wire, and Close cancels the
 * shared token and stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.Comm
{
    public class Server : IDisposable {
        private readonly string _loggerPrefix;
        private string LoggerName => _loggerPrefix + ".Server";
        private readonly Dictionary<string, Wire.Handler> _handlers = new Dictionary<string, Wire.Handler>();
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// One wire per remote IP address: a second connection from the same address replaces the
        /// first here, so Broadcast reaches only the latest, while the older wire keeps running
        /// until its own loop ends.
        /// </summary>
        private readonly Dictionary<IPAddress, Wire> _wires = new Dictionary<IPAddress, Wire>();
        /// <summary>
        /// Guards _wires, which the per-connection tasks and Broadcast touch concurrently.
        /// </summary>
        private readonly object _wiresLock = new object();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly ILogger _log;
        private readonly WireMessageLogger _messageLogger;
        private Task _serveLoop;

        public event EventHandler<DisconnectedEventArgs> Disconnected;

        public Server(string urlPrefix, string loggerPrefix, WireMessageLogger messageLogger = null) {
            _loggerPrefix = loggerPrefix;
            _log = LoggerFactory.CreateLogger(LoggerName);
            _messageLogger = messageLogger;
            _listener.Prefixes.Add(urlPrefix);
        }

        public void Dispose() {
            Close();
            GC.SuppressFinalize(this);
        }

        public void Register<TRequest, TResponse>(Func<Wire, TRequest, TResponse> func) {
            var action = typeof(TRequest).Name;
            // The action name is the request type's simple name; a later registration under the
            // same name replaces the earlier handler.
            _handlers[action] = new Wire.Handler(typeof(TRequest), (wire, request) => func(wire, (TRequest)request));
        }

        /// <summary>
        /// Iterates a snapshot, so wires that join or leave meanwhile don't disturb the loop; wires
        /// are notified one at a time, and an exception from one skips the rest.
        /// </summary>
        public async Task Broadcast(object request) {
            var action = request.GetType().Name;
            foreach (var wire in GetWires()) {
                await wire.Notify(action, request);
            }
        }

        public void Serve() {
            _listener.Start();
            _serveLoop = Task.Factory.StartNew(ServeLoop, TaskCreationOptions.LongRunning);
        }

        public void Close() {
            // A second Close returns here, since the token source is disposed further down.
            if (_cancellation.IsCancellationRequested) return;
            _cancellation.Cancel();
            // Stopping the listener ends a pending GetContextAsync with an exception; the loop
            // then sees the cancelled token and exits.
            _listener.Stop();
            _serveLoop.Wait();
            _cancellation.Dispose();
        }

        private async Task ServeLoop() {
            while (!_cancellation.IsCancellationRequested) {
                try {
                    var listenerContext = await _listener.GetContextAsync();
                    // Plain HTTP requests, and requests with no remote address, are skipped
                    // without a wire.
                    if (!listenerContext.Request.IsWebSocketRequest) continue;
                    var remoteAddress = listenerContext.Request.RemoteEndPoint?.Address;
                    if (remoteAddress == null) continue;
                    var wsContext = await listenerContext.AcceptWebSocketAsync(subProtocol: null);
                    _log.Info("Accepted connection from {0}", remoteAddress);
                    // LaunchWire must not block and accept new connections, so just start it without tracking the task.
                    // The wire will remove itself from the active wire list after it handles a connection.
                    Task.Run(() => LaunchWire(wsContext, remoteAddress));

                } catch (OperationCanceledException) {
                    break;
                } catch (Exception exception) {
                    // Any other failure on one request is logged, and the loop goes on accepting.
                    _log.Warn(exception, "Server error");
                }
            }
        }

        private async Task LaunchWire(WebSocketContext wsContext, IPAddress remoteAddress) {
            try {
                var wire = new Wire(_handlers, wsContext.WebSocket, remoteAddress, LoggerName, null, _messageLogger);
                // Added before the receive loop starts, so Broadcast reaches the client as soon as
                // it is accepted.
                AddWire(remoteAddress, wire);
                try {
                    await wire.ReceiveLoopAsync(_cancellation.Token);
                } finally {
                    // Removes the entry only while it still refers to this wire, so a newer wire
                    // from the same address stays in the table.
                    lock (_wiresLock) {
                        Wire current;
                        if (_wires.TryGetValue(remoteAddress, out current) && current == wire) RemoveWire(remoteAddress);
                    }
                    // Raised for every wire whose receive loop ends, including one already
                    // replaced in the table.
                    Disconnected?.Invoke(this, new DisconnectedEventArgs(wire));
                }
            } catch (OperationCanceledException) {
            } catch (Exception exception) {
                // Cancellation from Close is caught just above and is not logged; only other
                // failures reach here.
                _log.Warn(exception, "Error processing client");
            } finally {
                // The socket is disposed on every path, after any Disconnected handler has run.
                wsContext.WebSocket.Dispose();
            }
        }

        private IEnumerable<Wire> GetWires() {
            lock (_wiresLock) {
                // Copied under the lock so callers can iterate without holding it.
                return new List<Wire>(_wires.Values);
            }
        }

        private void AddWire(IPAddress address, Wire wire) {
            lock (_wiresLock) {
                _wires[address] = wire;
            }
        }

        private void RemoveWire(IPAddress address) {
            lock (_wiresLock) {
                _wires.Remove(address);
            }
        }
    }
}
