/*
 * Starts a JSON-RPC server on a free loopback port with one registered handler, then drives it
 * through a client websocket. The test checks three things. A request gets the handler's result
 * back under the request's id. An unknown method gets error code -32601, the JSON-RPC "method not
 * found" code. An object pushed with Server.Send reaches the client as a notification whose method
 * is the object's action field and whose params carry its other fields.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.CommonModules.JSonRpc;

namespace Common.Tests
{
    public class FakeDriverServerTests
    {
        [Fact]
        public async Task DriverRequestsAreAnsweredAndMessagesSent()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped right away
            // so that Server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using var server = new Server(port);
            // The handler copies params.temperature into a "got" field, so the request with 25.5
            // should produce result.got == 25.5.
            server.Register("TemperatureSensor", request => new JObject { ["got"] = request["temperature"] });
            server.Serve();

            using var socket = new ClientWebSocket();
            // One five-second token is shared by the connect, every send and every receive, so a
            // step that hangs fails the test instead of blocking it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), timeout.Token);

            // The id 7 sent here must be echoed in the response.
            await Send(socket, "{\"jsonrpc\":\"2.0\",\"method\":\"TemperatureSensor\",\"params\":{\"temperature\":25.5},\"id\":7}", timeout.Token);
            var response = await Receive(socket, timeout.Token);
            Assert.Equal(25.5, (double)response["result"]["got"]);
            Assert.Equal(7, (int)response["id"]);

            await Send(socket, "{\"jsonrpc\":\"2.0\",\"method\":\"Nope\",\"id\":8}", timeout.Token);
            Assert.Equal(-32601, (int)(await Receive(socket, timeout.Token))["error"]["code"]);

            // No request precedes this, so the next frame the client reads is this
            // server-initiated message, expected with method "SetStateMessage" and params.state 3.
            server.Send(new { id = 1, driver = "ConnectorsController", action = "SetStateMessage", state = 3 });
            var notification = await Receive(socket, timeout.Token);
            Assert.Equal("SetStateMessage", (string)notification["method"]);
            Assert.Equal(3, (int)notification["params"]["state"]);
        }

        /// <summary>
        /// Passing endOfMessage true sends the whole text as a single websocket message.
        /// </summary>
        private static Task Send(WebSocket socket, string text, CancellationToken ct)
            => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);

        private static async Task<JObject> Receive(WebSocket socket, CancellationToken ct)
        {
            // A single ReceiveAsync into 4096 bytes is parsed, so each expected reply must arrive
            // in one frame no larger than that.
            var buffer = new byte[4096];
            var result = await socket.ReceiveAsync(buffer, ct);
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
    }
}
