/*
 * Accepts WebSocket connections on an HttpListener, keeps a list of live clients and passes each
 * incoming text message to Handle, which picks a handler by driver name and builds the reply.
 * Serve starts the accept loop, and each accepted socket then gets its own task. That task adds
 * the client to _clients, reads until the tool closes or the token is cancelled, then removes and
 * disposes it. Send and the client tasks share _clients and _handlers, and each collection is
 * guarded by locking on itself. Dispose cancels the shared token and closes the listener, which
 * ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.CommonModules.JSonRpc
{
    /// <summary>
    /// WebSocket server through which a test tool drives the fake drivers (ws://localhost:37939/).
    /// Requests are JSON-RPC 2.0 objects whose method names a registered driver and whose params
    /// go to that driver's handler: <c>{"jsonrpc":"2.0","method":"TemperatureSensor",
    /// "params":{"temperature":25},"id":1}</c> is answered with
    /// <c>{"jsonrpc":"2.0","result":{},"id":1}</c>. Messages from the drivers (Send) go to every
    /// connected tool as notifications whose method is the message's "action". A plain
    /// <c>{"driver":"TemperatureSensor","temperature":25}</c> object is routed the same way.
    /// </summary>
    public class Server : IDisposable
    {
        public const int DefaultPort = 37939;

        private static readonly ILogger _log = LoggerFactory.CreateLogger("JSonRpc.Server");

        private readonly Dictionary<string, Func<JObject, JObject>> _handlers = new Dictionary<string, Func<JObject, JObject>>();
        private readonly List<Client> _clients = new List<Client>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public Server(int port = DefaultPort)
        {
            // Only requests addressed to localhost on this port match the prefix.
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public void Register(string driver, Func<JObject, JObject> handler)
        {
            lock (_handlers)
            {
                // Registering the same driver name again replaces the earlier handler.
                _handlers[driver] = handler;
            }
        }

        public void Serve()
        {
            _listener.Start();
            // The loop is not awaited, so Serve returns as soon as the listener has started.
            Task.Run(AcceptLoop);
        }

        /// <summary>
        /// Sends the message to every connected client; while none is connected it is dropped.
        /// </summary>
        public void Send(object message)
        {
            // When the serialized message has no property named exactly "action", the method is
            // the message's simple type name instead.
            var body = JObject.FromObject(message);
            var notification = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = body["action"]?.Value<string>() ?? message.GetType().Name,
                ["params"] = body
            };
            Client[] clients;
            lock (_clients)
            {
                // The copy lets the sends run outside the lock, so a client that connects or
                // leaves meanwhile does not disturb the loop.
                clients = _clients.ToArray();
            }
            foreach (var client in clients)
            {
                client.Send(notification);
            }
        }

        /// <summary>
        /// Cancelling before closing lets the first catch filter in AcceptLoop see the cancellation
        /// when the pending GetContextAsync fails.
        /// </summary>
        public void Dispose()
        {
            _cancellation.Cancel();
            _listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (!_cancellation.IsCancellationRequested)
            {
                try
                {
                    // Once the listener is closed this await throws and the first catch below ends
                    // the loop; any other error is logged and accepting goes on.
                    var context = await _listener.GetContextAsync();
                    if (!context.Request.IsWebSocketRequest)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        continue;
                    }
                    var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);
                    // The per-client task is not tracked; Serve(Client) catches its own socket
                    // errors and always removes and disposes the client.
                    _ = Task.Run(() => Serve(new Client(wsContext.WebSocket)));
                }
                catch (Exception exception) when (_cancellation.IsCancellationRequested || exception is ObjectDisposedException)
                {
                    break;
                }
                catch (Exception exception)
                {
                    _log.Warn(exception, "Fake driver server error");
                }
            }
        }

        private async Task Serve(Client client)
        {
            lock (_clients)
            {
                _clients.Add(client);
            }
            try
            {
                string text;
                // A null from Receive means the tool sent a close frame; cancellation or a socket
                // error ends the loop through the catch below instead.
                while ((text = await client.Receive(_cancellation.Token)) != null)
                {
                    var response = Handle(text);
                    // Handle returns null for a successful request without an id, so nothing is
                    // sent back for it.
                    if (response != null)
                    {
                        client.Send(response);
                    }
                }
            }
            catch (Exception exception) when (exception is WebSocketException || exception is OperationCanceledException)
            {
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Dispose();
            }
        }

        private JObject Handle(string text)
        {
            JToken id = null;
            try
            {
                var request = JObject.Parse(text);
                id = request["id"];
                // When both are present, "method" wins over "driver".
                var method = (request["method"] ?? request["driver"])?.Value<string>();
                Func<JObject, JObject> handler;
                lock (_handlers)
                {
                    _handlers.TryGetValue(method ?? string.Empty, out handler);
                }
                if (handler == null)
                {
                    // Error replies are sent even when the request has no id, unlike success
                    // replies.
                    return Error(id, -32601, $"Unknown driver `{method}`");
                }

                // The handler gets "params" when it is an object. A driver-style request gets the
                // whole request, so {"driver":"TemperatureSensor","temperature":25} is passed on
                // unchanged, "driver" property included. Otherwise the handler gets an empty
                // object.
                var result = handler(request["params"] as JObject ?? (request["driver"] != null ? request : new JObject()));
                return id == null ? null : new JObject { ["jsonrpc"] = "2.0", ["result"] = result ?? new JObject(), ["id"] = id };
            }
            catch (JsonException exception)
            {
                // Text that is not a JSON object lands here with the parse error code, including
                // valid JSON arrays. So does a JsonException thrown inside a handler.
                return Error(id, -32700, exception.Message);
            }
            catch (Exception exception)
            {
                _log.Warn(exception, "Fake driver request failed: {0}", text);
                return Error(id, -32603, exception.Message);
            }
        }

        private static JObject Error(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["error"] = new JObject { ["code"] = code, ["message"] = message },
                ["id"] = id?.DeepClone() ?? JValue.CreateNull()
            };
        }

        /// <summary>
        /// One connected tool; sends are queued so that only one runs at a time.
        /// </summary>
        private class Client : IDisposable
        {
            private readonly WebSocket _socket;
            private readonly object _sendLock = new object();
            private Task _sending = Task.CompletedTask;

            public Client(WebSocket socket)
            {
                _socket = socket;
            }

            public void Send(JObject message)
            {
                var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
                lock (_sendLock)
                {
                    // Each send is chained after the previous one, so writes on the socket never
                    // overlap. ContinueWith runs even after a faulted send, so one failure does
                    // not block later messages. Unwrap makes _sending complete only when the inner
                    // SendAsync does.
                    _sending = _sending.ContinueWith(
                        _ => _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None),
                        TaskScheduler.Default).Unwrap();
                }
            }

            /// <summary>
            /// Returns the next text message, or null once the tool closes the connection.
            /// </summary>
            public async Task<string> Receive(CancellationToken cancellationToken)
            {
                // A message longer than the buffer arrives over several reads and is collected in
                // the stream until EndOfMessage.
                var buffer = new byte[4096];
                using (var text = new MemoryStream())
                {
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                        if (received.MessageType == WebSocketMessageType.Close)
                        {
                            // Answers the tool's close frame with one of our own before reporting
                            // the end of the connection.
                            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                            return null;
                        }
                        text.Write(buffer, 0, received.Count);
                    } while (!received.EndOfMessage);
                    // GetBuffer avoids a copy, but only the first Length bytes of it hold data.
                    return Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
                }
            }

            public void Dispose()
            {
                _socket.Dispose();
            }
        }
    }
}
