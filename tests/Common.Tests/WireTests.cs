/*
 * Runs a real Server and Client over loopback to check the message layer end to end. Each test
 * picks a free port, registers server handlers, serves, then connects a client and waits for
 * Connected before calling. The first covers an answered call, a handler's fault reaching the
 * caller and a broadcast reaching a client handler; the second checks that a broadcast still
 * reaches the remaining client after another from the same address leaves. Both tear down through
 * CloseClientThenServer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zenvibex.Charging.Common.Comm;

namespace Common.Tests
{
    public class WireTests
    {
        public class Ping { public int Value; }
        public class Pong { public int Value; public string From; }
        public class Hello { public string Text; }
        public class Fail { }

        [Fact]
        public async Task ClientAndServerCallAndNotify()
        {
            // Binding port 0 lets the OS pick an unused loopback port; the listener is stopped at
            // once so only its number is kept for the Server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new Server($"http://127.0.0.1:{port}/", "Test");
            // The reply adds one to the value, so 41 comes back as 42, and carries the caller's
            // address as the server's wire sees it, expected to be 127.0.0.1.
            server.Register<Ping, Pong>((wire, ping) => new Pong { Value = ping.Value + 1, From = wire.RemoteAddress.ToString() });
            // The client is expected to get the same exception type with this fault code and
            // message.
            server.Register<Fail, Pong>((_, _) => throw new CommFaultException(CommFaultCode.SecurityError, "denied"));
            var dropped = new SemaphoreSlim(0);
            // Each dropped wire releases the semaphore once, so teardown can wait for the server
            // to see the client leave.
            server.Disconnected += (_, _) => dropped.Release();
            server.Serve();

            var client = new Client(new Uri($"ws://127.0.0.1:{port}/"), "Test", reconnectTimeout: TimeSpan.FromMilliseconds(200));
            var hello = new TaskCompletionSource<string>();
            var connected = new TaskCompletionSource<bool>();
            // Hello is pushed by the server, so this handler only hands its text to the completion
            // source and returns null.
            client.Register<Hello, object>((_, h) => { hello.TrySetResult(h.Text); return null; });
            client.Connected += (_, _) => connected.TrySetResult(true);
            try
            {
                client.Connect();
                // WaitAsync turns a connection that never comes into a TimeoutException after 5 s
                // instead of a hang.
                Assert.True(await connected.Task.WaitAsync(TimeSpan.FromSeconds(5)));

                var pong = await client.Call<Pong>(new Ping { Value = 41 }, TimeSpan.FromSeconds(5));
                Assert.Equal(42, pong.Value);
                Assert.Equal("127.0.0.1", pong.From);

                var fault = await Assert.ThrowsAsync<CommFaultException>(() => client.Call<Pong>(new Fail(), TimeSpan.FromSeconds(5)));
                Assert.Equal(CommFaultCode.SecurityError, fault.FaultCode);
                Assert.Equal("denied", fault.Message);

                await server.Broadcast(new Hello { Text = "hi" });
                Assert.Equal("hi", await hello.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                await CloseClientThenServer(client, server, dropped);
            }
        }

        // The server disposes a dropped wire's socket just after it reports the drop; stopping the listener
        // while that runs can throw, so the listener is stopped once the client's drop is done.
        private static async Task CloseClientThenServer(Client client, Server server, SemaphoreSlim dropped)
        {
            client.Close();
            // The bool from WaitAsync is not checked, so after 5 s without a drop teardown goes on
            // anyway.
            await dropped.WaitAsync(TimeSpan.FromSeconds(5));
            await Task.Delay(200);
            server.Close();
        }

        [Fact]
        public async Task BroadcastReachesTheNewerClientAfterTheOlderOneFromTheSameAddressLeaves()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new Server($"http://127.0.0.1:{port}/", "Test");
            server.Register<Ping, Pong>((_, ping) => new Pong { Value = ping.Value });
            var dropped = new SemaphoreSlim(0);
            server.Disconnected += (_, _) => dropped.Release();
            server.Serve();

            var hello = new TaskCompletionSource<string>();
            // Each client gets its own Connected source; onHello decides what a broadcast does for
            // that client.
            async Task<Client> Connect(Action<string> onHello)
            {
                var client = new Client(new Uri($"ws://127.0.0.1:{port}/"), "Test", reconnectTimeout: TimeSpan.FromMilliseconds(200));
                var connected = new TaskCompletionSource<bool>();
                client.Register<Hello, object>((_, h) => { onHello(h.Text); return null; });
                client.Connected += (_, _) => connected.TrySetResult(true);
                client.Connect();
                await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // The server answers only once it has put this client's wire in its table.
                Assert.Equal(7, (await client.Call<Pong>(new Ping { Value = 7 }, TimeSpan.FromSeconds(5))).Value);
                return client;
            }

            // The older client ignores broadcasts, so only the newer one can complete hello.
            var older = await Connect(_ => { });
            var newer = await Connect(text => hello.TrySetResult(text));
            try
            {
                older.Close();
                // This consumes the older client's release, so the broadcast goes out after the
                // server saw it leave; the newer client's drop releases the semaphore again for
                // teardown.
                Assert.True(await dropped.WaitAsync(TimeSpan.FromSeconds(5)));
                await server.Broadcast(new Hello { Text = "hi" });
                Assert.Equal("hi", await hello.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                await CloseClientThenServer(newer, server, dropped);
            }
        }
    }
}
