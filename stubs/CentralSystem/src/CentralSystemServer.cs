// Stand-in for the OCPP 1.6 central system (back end) that the charge point connects to, for runs
// and tests on this machine. OCPP-J: accepts the charge point's WebSocket (subprotocol ocpp1.6) on
// loopback at any path (ws://127.0.0.1:<port>/<anything>/<Identity>). OCPP-S: answers SOAP 1.2 POSTs
// on the same port. Each CALL is answered from what it carries; every frame is printed; CS->CP
// commands can be sent to the connected charge point (OCPP-J) or POSTed to its SOAP server.
// Also the back end's file server: GET /files/<name> serves FilesDir/<name> (firmware images),
// PUT /files/<name> stores the body there (diagnostics uploads).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.CentralSystem
{
    public class CentralSystemServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace CsNs = "urn://Ocpp/Cs/2015/10/";
        private static readonly XNamespace CpNs = "urn://Ocpp/Cp/2015/10/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JArray>> _pending = new ConcurrentDictionary<string, TaskCompletionSource<JArray>>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly object _lock = new object();
        private WebSocket _socket;
        private int _bootCount;
        private int _transactionId;
        private int _messageId;

        /// <summary>Id tags answered Accepted; any other tag is Invalid.</summary>
        public HashSet<string> AcceptedIdTags { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Boot answers in turn; the last one repeats.</summary>
        public List<string> BootStatuses { get; } = new List<string> { "Accepted" };
        /// <summary>Interval (seconds) sent in the boot answer.</summary>
        public int Interval { get; set; } = 300;
        /// <summary>DataTransfer vendors answered Accepted; any other gets UnknownVendorId.</summary>
        public HashSet<string> Vendors { get; } = new HashSet<string> { "Zenvibex", "IXSATEC" };
        /// <summary>Actions answered with a CALLERROR (or a SOAP fault) instead of a result.</summary>
        public HashSet<string> FailActions { get; } = new HashSet<string>();
        /// <summary>The charge point's SOAP server, for commands sent over SOAP.</summary>
        public string ChargePointSoapUrl { get; set; }
        public string ChargeBoxIdentity { get; private set; }
        public string LastSubProtocol { get; private set; }
        /// <summary>Every frame or SOAP body, prefixed "<< " received or ">> " sent.</summary>
        public BlockingCollection<string> Frames { get; } = new BlockingCollection<string>();
        public TextWriter Log { get; set; } = TextWriter.Null;
        /// <summary>Folder behind /files/ (firmware to download, diagnostics uploaded).</summary>
        public string FilesDir { get; set; } = "cs-files";

        public CentralSystemServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public bool IsConnected => _socket?.State == WebSocketState.Open;

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            _stop.Cancel();
            try { _socket?.Abort(); } catch { }
            try { _listener.Close(); } catch { }
        }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            try
            {
                if (context.Request.IsWebSocketRequest)
                    await ServeWebSocket(context);
                else if (context.Request.Url.AbsolutePath.StartsWith("/files/"))
                    ServeFile(context);
                else
                    ServeSoap(context);
            }
            catch (Exception e)
            {
                Print("!! " + e.Message);
            }
        }

        // ---------------------------------------------------------------- OCPP-J

        private async Task ServeWebSocket(HttpListenerContext context)
        {
            var offered = context.Request.Headers["Sec-WebSocket-Protocol"] ?? "";
            if (!offered.Split(',').Select(p => p.Trim()).Contains("ocpp1.6"))
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                Print($"!! refused connection without subprotocol ocpp1.6 (offered: '{offered}')");
                return;
            }

            var wsContext = await context.AcceptWebSocketAsync("ocpp1.6");
            var socket = wsContext.WebSocket;
            LastSubProtocol = socket.SubProtocol;
            ChargeBoxIdentity = context.Request.Url.Segments.Last().Trim('/');
            // Only one charge point is kept: each new WebSocket connection replaces the one held
            // here, so SendCommand reaches only the most recently connected charge point, whereas
            // a central system serves many charge points at once.
            _socket = socket;
            Print($"== charge point '{ChargeBoxIdentity}' connected to {context.Request.Url.AbsolutePath}");

            var buffer = new byte[64 * 1024];
            var message = new StringBuilder();
            while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
            {
                WebSocketReceiveResult result;
                try { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token); }
                catch { break; }
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (!result.EndOfMessage)
                    continue;
                var text = message.ToString();
                message.Clear();
                Print("<< " + text);
                _ = Task.Run(() => HandleFrame(socket, text));
            }
            Print("== charge point disconnected");
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
        }

        private async Task HandleFrame(WebSocket socket, string text)
        {
            JArray frame;
            try { frame = JArray.Parse(text); }
            catch { return; }

            var type = (int)frame[0];
            var id = (string)frame[1];
            if (type == 2)
            {
                var action = (string)frame[2];
                JArray reply;
                if (FailActions.Contains(action))
                    reply = new JArray(4, id, "InternalError", "Configured to fail " + action, new JObject());
                else
                {
                    var answer = Answer(action, (JObject)frame[3]);
                    reply = answer == null
                        ? new JArray(4, id, "NotImplemented", "Unknown action " + action, new JObject())
                        : new JArray(3, id, answer);
                }
                await Send(socket, reply);
            }
            else if ((type == 3 || type == 4) && _pending.TryRemove(id, out var waiter))
            {
                waiter.TrySetResult(frame);
            }
        }

        private async Task Send(WebSocket socket, JArray frame)
        {
            var text = frame.ToString(Formatting.None);
            await _sendLock.WaitAsync();
            try
            {
                Print(">> " + text);
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Sends a CS->CP command and waits for the charge point's CALLRESULT or CALLERROR frame.
        /// Over SOAP when ChargePointSoapUrl is set, returning the reply envelope's text.
        /// </summary>
        public async Task<string> SendCommand(string action, JObject payload, TimeSpan timeout)
        {
            if (ChargePointSoapUrl != null)
                return await SendSoapCommand(action, payload);

            var socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open)
                throw new InvalidOperationException("No charge point connected");

            var id = "cs" + Interlocked.Increment(ref _messageId);
            var waiter = new TaskCompletionSource<JArray>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = waiter;
            await Send(socket, new JArray(2, id, action, payload));
            var done = await Task.WhenAny(waiter.Task, Task.Delay(timeout));
            if (done != waiter.Task)
            {
                _pending.TryRemove(id, out _);
                throw new TimeoutException(action + " got no answer");
            }
            return waiter.Task.Result.ToString(Formatting.None);
        }

        /// <summary>
        /// The answer to one CP->CS call, from what it carries; null for an unknown action.
        /// </summary>
        public JObject Answer(string action, JObject request)
        {
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            switch (action)
            {
                case "BootNotification":
                    string status;
                    lock (_lock)
                    {
                        status = BootStatuses[Math.Min(_bootCount, BootStatuses.Count - 1)];
                        _bootCount++;
                    }
                    return new JObject { ["status"] = status, ["currentTime"] = now, ["interval"] = Interval };
                case "Heartbeat":
                    return new JObject { ["currentTime"] = now };
                case "Authorize":
                    return new JObject { ["idTagInfo"] = IdTagInfo((string)request["idTag"]) };
                case "StartTransaction":
                    return new JObject
                    {
                        ["transactionId"] = Interlocked.Increment(ref _transactionId),
                        ["idTagInfo"] = IdTagInfo((string)request["idTag"])
                    };
                case "StopTransaction":
                    return request["idTag"] == null ? new JObject() : new JObject { ["idTagInfo"] = IdTagInfo((string)request["idTag"]) };
                case "DataTransfer":
                    return new JObject { ["status"] = Vendors.Contains((string)request["vendorId"] ?? "") ? "Accepted" : "UnknownVendorId" };
                case "StatusNotification":
                case "MeterValues":
                case "FirmwareStatusNotification":
                case "DiagnosticsStatusNotification":
                    return new JObject();
                default:
                    return null;
            }
        }

        private JObject IdTagInfo(string idTag)
        {
            // Authorization is only set membership, and the answer carries just a status. An OCPP
            // 1.6 central system may also put an expiry date and a parent id tag in idTagInfo,
            // which this code never does.
            return new JObject { ["status"] = idTag != null && AcceptedIdTags.Contains(idTag) ? "Accepted" : "Invalid" };
        }

        private void ServeFile(HttpListenerContext context)
        {
            var path = Path.Combine(FilesDir, Path.GetFileName(context.Request.Url.AbsolutePath));
            var method = context.Request.HttpMethod;
            if (method == "PUT")
            {
                Directory.CreateDirectory(FilesDir);
                using (var file = File.Create(path))
                    context.Request.InputStream.CopyTo(file);
            }
            else if (File.Exists(path))
                using (var file = File.OpenRead(path))
                    file.CopyTo(context.Response.OutputStream);
            else
                context.Response.StatusCode = 404;
            Print($"== {method} {path}: {(File.Exists(path) ? new FileInfo(path).Length + " bytes" : "not found")}");
            context.Response.Close();
        }

        // ---------------------------------------------------------------- OCPP-S

        private void ServeSoap(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Print("<< " + body);

            string reply;
            int code = 200;
            try
            {
                var envelope = XDocument.Parse(body);
                var header = envelope.Root.Element(Soap + "Header");
                // Over SOAP, the one identity held is overwritten by whichever request last
                // carried a chargeBoxIdentity header.
                ChargeBoxIdentity = header?.Element(CsNs + "chargeBoxIdentity")?.Value ?? ChargeBoxIdentity;
                var request = envelope.Root.Element(Soap + "Body").Elements().First();
                var name = request.Name.LocalName;                                      // e.g. bootNotificationRequest
                var action = char.ToUpperInvariant(name[0]) + name.Substring(1, name.Length - "Request".Length - 1);
                var answer = FailActions.Contains(action) ? null : Answer(action, FromXml(request));
                if (answer == null)
                {
                    code = 500;
                    reply = SoapFault("Receiver", FailActions.Contains(action) ? "InternalError" : "NotSupported", action);
                }
                else
                {
                    var content = ToXml(answer, char.ToLowerInvariant(action[0]) + action.Substring(1) + "Response", CsNs);
                    reply = Envelope("/" + action + "Response", header?.Element(Wsa + "MessageID")?.Value, content);
                }
            }
            catch (Exception e)
            {
                code = 500;
                reply = SoapFault("Sender", "ProtocolError", e.Message);
            }

            Print(">> " + reply);
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/soap+xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private async Task<string> SendSoapCommand(string action, JObject payload)
        {
            var content = ToXml(payload, char.ToLowerInvariant(action[0]) + action.Substring(1) + "Request", CpNs);
            var envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "a", Wsa),
                new XElement(Soap + "Header",
                    new XElement(Wsa + "Action", "/" + action),
                    new XElement(Wsa + "MessageID", "urn:uuid:" + Guid.NewGuid()),
                    new XElement(Wsa + "To", ChargePointSoapUrl),
                    new XElement(CpNs + "chargeBoxIdentity", ChargeBoxIdentity)),
                new XElement(Soap + "Body", content))).ToString();
            Print(">> " + envelope);
            using var http = new HttpClient();
            var response = await http.PostAsync(ChargePointSoapUrl, new StringContent(envelope, Encoding.UTF8, "application/soap+xml"));
            var text = await response.Content.ReadAsStringAsync();
            Print("<< " + text);
            return text;
        }

        /// <summary>OCPP XML element to a JSON object of strings; repeated elements become arrays.</summary>
        private static JObject FromXml(XElement element)
        {
            var obj = new JObject();
            foreach (var group in element.Elements().GroupBy(e => e.Name.LocalName))
            {
                var values = group.Select(e => e.HasElements ? (JToken)FromXml(e) : e.Value).ToList();
                obj[group.Key] = values.Count == 1 ? values[0] : new JArray(values);
            }
            return obj;
        }

        /// <summary>JSON object to an OCPP XML element; arrays become repeated elements.</summary>
        private static XElement ToXml(JObject obj, string name, XNamespace ns)
        {
            var element = new XElement(ns + name);
            foreach (var property in obj.Properties())
            {
                var values = property.Value is JArray array ? array.ToArray() : new[] { property.Value };
                foreach (var value in values)
                {
                    element.Add(value is JObject child
                        ? ToXml(child, property.Name, ns)
                        : new XElement(ns + property.Name, value.Type == JTokenType.Date
                            ? ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                            : value.Type == JTokenType.Boolean ? value.ToString().ToLowerInvariant() : value.ToString()));
                }
            }
            return element;
        }

        private static string Envelope(string action, string relatesTo, XElement content)
        {
            var header = new XElement(Soap + "Header", new XElement(Wsa + "Action", action));
            if (relatesTo != null)
                header.Add(new XElement(Wsa + "RelatesTo", relatesTo));
            return new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "a", Wsa),
                header, new XElement(Soap + "Body", content))).ToString();
        }

        private static string SoapFault(string code, string subcode, string text)
        {
            return new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "ocpp", CsNs),
                new XElement(Soap + "Body",
                    new XElement(Soap + "Fault",
                        new XElement(Soap + "Code",
                            new XElement(Soap + "Value", "s:" + code),
                            new XElement(Soap + "Subcode", new XElement(Soap + "Value", "ocpp:" + subcode))),
                        new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en-US"), text)))))).ToString();
        }

        private void Print(string line)
        {
            Frames.Add(line);
            lock (_lock)
                Log.WriteLine(line);
        }
    }
}
