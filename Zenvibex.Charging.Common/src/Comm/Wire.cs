/*
 * Runs one WebSocket peer connection in both directions. ReceiveLoopAsync assembles text messages
 * and hands them to OnMessage, which queues incoming calls on a single task chain and handles
 * results and faults at once; Process then dispatches through HandleMessage and sends any reply.
 * An outgoing Call registers a pending completion under a fresh id, sends, and waits until
 * HandleResponse or HandleFault completes it, the timeout passes, or FailPendingCalls fails it
 * when the loop ends or the wire is disposed. All sends pass one semaphore, and ReceiveLoopAsync
 * must be running for any Call to get an answer.
 */
using System;
using System.Collections.Concurrent;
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

namespace Zenvibex.Charging.Common.Comm
{
    /// <summary>
    /// One WebSocket connection carrying calls and notifications as JSON arrays (OCPP-J framing):
    /// <c>[2, id, action, payload]</c> is a call (id null for a notification, which gets no reply),
    /// <c>[3, id, payload]</c> a result and <c>[4, id, errorCode, description, details]</c> a fault,
    /// where errorCode is a CommFaultCode name. Incoming calls are handled one after another, apart
    /// from the receive loop, so a handler may itself call the peer.
    /// </summary>
    public class Wire : IDisposable
    {
        /// <summary>
        /// First element of each message array; any other value is logged and dropped.
        /// </summary>
        public const int CallCode = 2;
        public const int ResultCode = 3;
        public const int FaultCode = 4;

        /// <summary>
        /// Used by Call when it is given a zero timeout, which is also the default argument.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A registered action: the type the payload is read as and the function answering it.
        /// </summary>
        public class Handler
        {
            /// <summary>
            /// The JSON payload is converted to this type before Func runs; Func's return value
            /// becomes the result payload.
            /// </summary>
            public Type RequestType { get; }
            public Func<Wire, object, object> Func { get; }

            public Handler(Type requestType, Func<Wire, object, object> func)
            {
                RequestType = requestType;
                Func = func;
            }
        }

        /// <summary>
        /// Held as given and keyed by action name; HandleRequest only reads it.
        /// </summary>
        private readonly Dictionary<string, Handler> _handlers;
        private readonly WebSocket _socket;
        private readonly ILogger _log;
        private readonly JsonSerializer _serializer;
        private readonly WireMessageLogger _messageLogger;
        /// <summary>
        /// One send at a time: a WebSocket allows just one outstanding SendAsync, and replies,
        /// calls and notifications come from different threads.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Outgoing calls waiting for an answer, keyed by the id sent.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JToken>> _pendingCalls = new ConcurrentDictionary<string, TaskCompletionSource<JToken>>();
        /// <summary>
        /// Tail of the queue of incoming calls; each new call continues from it.
        /// </summary>
        private Task _requestChain = Task.CompletedTask;
        /// <summary>
        /// Incremented before use, so the first call id is "1".
        /// </summary>
        private long _nextId;

        public IPAddress RemoteAddress { get; }

        /// <summary>
        /// Name of the peer, set by the application once the peer has told it.
        /// </summary>
        public string Identity { get; set; }

        public bool Connected => _socket.State == WebSocketState.Open;

        public Wire(Dictionary<string, Handler> handlers, WebSocket socket, IPAddress remoteAddress, string loggerName, JsonSerializer serializer, WireMessageLogger messageLogger)
        {
            _handlers = handlers;
            _socket = socket;
            RemoteAddress = remoteAddress;
            _log = LoggerFactory.CreateLogger(loggerName + ".Wire");
            // Without a serializer, the shared JsonHelper settings serve both directions.
            _serializer = serializer ?? JsonSerializer.Create(JsonHelper.Settings);
            _messageLogger = messageLogger;
        }

        public void Dispose()
        {
            // Callers still waiting get an IOException instead of waiting out their timeout.
            FailPendingCalls();
            _sendLock.Dispose();
        }

        public Task Notify(string action, object request)
        {
            // A notification has a null id, so the peer sends nothing back and nothing is
            // registered here.
            return Send(new JArray(CallCode, JValue.CreateNull(), action, ToToken(request)));
        }

        public Task<TResponse> Call<TResponse>(object request, TimeSpan timeout = default) where TResponse : class
        {
            // The action name is the request's runtime class name without namespace, so that name
            // must match the peer's action.
            return Call<TResponse>(request.GetType().Name, request, timeout);
        }

        /// <summary>
        /// Completes with the peer's result, or fails with CommFaultException for a fault,
        /// TimeoutException when no answer comes in time and IOException when the wire closes.
        /// </summary>
        public async Task<TResponse> Call<TResponse>(string action, object request, TimeSpan timeout) where TResponse : class
        {
            // Interlocked keeps ids unique across concurrent callers.
            var id = Interlocked.Increment(ref _nextId).ToString();
            // Continuations run asynchronously, so completing this from the receive loop never
            // runs the caller's code on that thread.
            var pending = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending so an answer that arrives quickly still finds its entry.
            _pendingCalls[id] = pending;
            try
            {
                await Send(new JArray(CallCode, id, action, ToToken(request)));
                // A zero timeout means 30 seconds, not an immediate expiry.
                var limit = timeout == default ? DefaultTimeout : timeout;
                if (await Task.WhenAny(pending.Task, Task.Delay(limit)) != pending.Task)
                {
                    throw new TimeoutException($"No answer to {action} within {limit.TotalSeconds} s");
                }
                var result = await pending.Task;
                // A missing or JSON null result gives null; otherwise the payload is converted to
                // TResponse.
                return result == null || result.Type == JTokenType.Null ? null : result.ToObject<TResponse>(_serializer);
            }
            finally
            {
                // Removed on every exit, so an answer after a timeout is logged as one for an
                // unknown call.
                _pendingCalls.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Starts the closing handshake; the receive loop ends when the peer answers it.
        /// </summary>
        public async Task Close(CancellationToken cancellationToken)
        {
            // In any other state the socket is already closing or closed, and nothing is sent.
            if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", cancellationToken);
            }
        }

        /// <summary>
        /// Reads messages until the peer closes the connection or the token is cancelled.
        /// </summary>
        public async Task ReceiveLoopAsync(CancellationToken cancellationToken)
        {
            var buffer = new byte[8192];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using (var text = new MemoryStream())
                    {
                        WebSocketReceiveResult received;
                        do
                        {
                            // A message can span several frames; they are collected until
                            // EndOfMessage.
                            received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                            text.Write(buffer, 0, received.Count);
                        } while (!received.EndOfMessage);

                        if (received.MessageType == WebSocketMessageType.Close)
                        {
                            // When the peer started the close this answers it; when this side
                            // started it, the peer's answer leaves the state Closed and nothing
                            // more is sent.
                            if (_socket.State == WebSocketState.CloseReceived)
                            {
                                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                            }
                            break;
                        }

                        // GetBuffer avoids a copy, and the length limits decoding to the bytes
                        // written.
                        OnMessage(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length));
                    }
                }
            }
            catch (WebSocketException exception)
            {
                // Only socket failures are caught; a cancelled token ends the loop with its own
                // exception, after the finally below runs.
                _log.Info("Connection lost: {0}", exception.Message);
            }
            finally
            {
                // However the loop ends, callers still waiting are failed right away.
                FailPendingCalls();
            }
        }

        private void OnMessage(string text)
        {
            // Incoming text is logged before parsing, so malformed messages appear in the log too.
            _messageLogger?.Invoke(text, true);
            JArray message;
            try
            {
                message = JArray.Parse(text);
            }
            catch (JsonException exception)
            {
                _log.Warn("Dropping malformed message: {0}", exception.Message);
                return;
            }

            // Only calls go on the chain, so they are handled one at a time. Results and faults
            // are handled here on the receive loop rather than queued, so a call handler that is
            // itself waiting on Call to the peer still gets its answer instead of blocking the
            // queue.
            if (message.Count > 0 && message[0].Type == JTokenType.Integer && (int)message[0] == CallCode)
            {
                // Calls wait for the previous one, so they are answered in order of arrival.
                _requestChain = _requestChain.ContinueWith(_ => Process(message), TaskScheduler.Default);
            }
            else
            {
                Process(message);
            }
        }

        private void Process(JArray message)
        {
            try
            {
                var reply = HandleMessage(message);
                if (reply != null)
                {
                    // Waiting for the send holds the chain on this call until its reply is out, so
                    // replies leave in call order.
                    Send(reply).Wait();
                }
            }
            catch (Exception exception)
            {
                // Nothing escapes, so one failing message never breaks the chain of later calls.
                _log.Error(exception, "Error handling message {0}", message.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Dispatches one received message and returns the message to send back, if any.
        /// </summary>
        protected virtual JArray HandleMessage(JArray message)
        {
            var messageCode = (int)message[0];
            // Null for a notification's id.
            var messageId = message[1].Value<string>();

            switch (messageCode)
            {
                case CallCode:
                    return HandleRequest(message, messageId);
                case ResultCode:
                    HandleResponse(message, messageId);
                    return null;
                case FaultCode:
                    HandleFault(message, messageId);
                    return null;
                default:
                    _log.Warn("Invalid message type `{0}`", messageCode);
                    return null;
            }
        }

        /// <summary>
        /// Runs the handler registered for the action. A call (with an id) gets a result or a
        /// fault back; a notification gets nothing.
        /// </summary>
        protected JArray HandleRequest(JArray message, string messageId)
        {
            var action = message[2].Value<string>();
            // A null or empty id marks a notification, whose result or fault is discarded.
            var isNotification = string.IsNullOrEmpty(messageId);
            try
            {
                if (!_handlers.TryGetValue(action, out var handler))
                {
                    throw new CommFaultException(CommFaultCode.NotImplemented, $"Unknown action `{action}`");
                }

                // A call with no payload element is converted from JSON null.
                var payload = message.Count > 3 ? message[3] : JValue.CreateNull();
                object request;
                try
                {
                    request = payload.ToObject(handler.RequestType, _serializer);
                }
                catch (JsonException exception)
                {
                    // A payload that does not fit RequestType is answered as FormationViolation.
                    throw new CommFaultException(CommFaultCode.FormationViolation, exception.Message);
                }

                var response = handler.Func(this, request);
                // A null response is sent as an empty object.
                return isNotification ? null : new JArray(ResultCode, messageId, response == null ? new JObject() : ToToken(response));
            }
            catch (CommFaultException exception)
            {
                _log.Warn("{0} failed: {1}", action, exception.Message);
                return isNotification ? null : new JArray(FaultCode, messageId, exception.FaultCode.ToString(), exception.Message, new JObject());
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Handler for {0} failed", action);
                // Any other exception is reported as InternalError with its message.
                return isNotification ? null : new JArray(FaultCode, messageId, CommFaultCode.InternalError.ToString(), exception.Message, new JObject());
            }
        }

        protected void HandleResponse(JArray message, string messageId)
        {
            if (_pendingCalls.TryGetValue(messageId, out var pending))
            {
                // A result with no payload completes the call with null.
                pending.TrySetResult(message.Count > 2 ? message[2] : null);
            }
            else
            {
                _log.Warn("Result for unknown call {0}", messageId);
            }
        }

        protected void HandleFault(JArray message, string messageId)
        {
            // A missing or unknown code name becomes GenericError.
            var code = message.Count > 2 && Enum.TryParse(message[2].Value<string>(), out CommFaultCode parsed) ? parsed : CommFaultCode.GenericError;
            var description = message.Count > 3 ? message[3].Value<string>() : string.Empty;
            if (_pendingCalls.TryGetValue(messageId, out var pending))
            {
                pending.TrySetException(new CommFaultException(code, description));
            }
            else
            {
                _log.Warn("Fault {0} for unknown call {1}: {2}", code, messageId, description);
            }
        }

        private JToken ToToken(object value)
        {
            return value == null ? JValue.CreateNull() : JToken.FromObject(value, _serializer);
        }

        private async Task Send(JArray message)
        {
            // Serialized before taking the lock, so the lock covers only the socket send.
            var text = message.ToString(Formatting.None);
            var bytes = Encoding.UTF8.GetBytes(text);
            await _sendLock.WaitAsync();
            try
            {
                // Logged inside the lock, so the log order matches the send order.
                _messageLogger?.Invoke(text, false);
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private void FailPendingCalls()
        {
            foreach (var pending in _pendingCalls.Values)
            {
                // TrySetException leaves calls that already completed unchanged.
                pending.TrySetException(new IOException("Connection closed"));
            }
        }
    }
}
