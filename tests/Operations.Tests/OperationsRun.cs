using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Stubs.CentralSystem;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;

namespace Operations.Tests
{
    [CollectionDefinition("operations", DisableParallelization = true)]
    public class OperationsCollection
    {
    }

    /// <summary>
    /// Operations' Main on a thread, in a temporary current directory, beside the central system
    /// stand-in; the board is driven through the fake drivers' WebSocket (37939).
    /// </summary>
    internal sealed class OperationsRun : IDisposable
    {
        public const int CsPort = 18181;
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private ClientWebSocket _fake = new ClientWebSocket();
        private readonly List<string> _frames = new List<string>();
        public readonly CentralSystemServer Cs = new CentralSystemServer(CsPort);
        public readonly Thread Main;

        public OperationsRun(Action<ChargePointSettings> configure, params string[] args)
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "app/share/zenvibex/cultures")))
                root = Path.GetDirectoryName(root);
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("operations-test").FullName);
            Directory.CreateDirectory("app/share/zenvibex");
            Directory.CreateSymbolicLink("app/share/zenvibex/cultures", Path.Combine(root, "app/share/zenvibex/cultures"));

            // RFID authorization against the stand-in central system.
            var settings = new ChargePointSettings();
            settings.Authorization.Type = AuthorizationType.Rfid;
            settings.CentralSystem.CommunicationEnabled = true;
            settings.CentralSystem.Client.Servers[0].Url = $"ws://127.0.0.1:{CsPort}/ocpp";
            settings.CentralSystem.Client.Servers[0].Protocol = CentralSystemCommProtocolType.OCPP1_6J;
            settings.CentralSystem.Client.RetryInterval = TimeSpan.FromSeconds(1);
            configure?.Invoke(settings);
            ChargePointSettingsProvider.ForceSaveAll(settings, "cfg");
            Directory.CreateDirectory("config/zenvibex");
            foreach (var file in Directory.GetFiles("cfg", "Operations_*Authorization*").Concat(Directory.GetFiles("cfg", "Operations_CentralSystem*"))
                         .Concat(configure == null ? new string[0] : Directory.GetFiles("cfg", "Operations_*").Where(f => !f.Contains("Evses"))))
                File.Copy(file, Path.Combine("config/zenvibex", Path.GetFileName(file)));
            ChargePointSettingsProvider.Reset();

            Cs.AcceptedIdTags.Add("TAG1");
            Cs.Start();
            var mainArgs = args.Concat(new[] { "--useFakeDrivers", "--model", "G7", "-T", "Null" }).ToArray();
            Main = new Thread(() => Assembly.Load("Zenvibex.Charging.ChargePoint.Operations").EntryPoint.Invoke(null, new object[] { mainArgs }));
            Main.Start();

            for (int i = 0; i < 100 && _fake.State != WebSocketState.Open; i++)
            {
                try { _fake.ConnectAsync(new Uri("ws://localhost:37939/"), CancellationToken.None).Wait(); }
                catch (AggregateException) { _fake = new ClientWebSocket(); Thread.Sleep(100); }
            }
            // The meter shows mains voltage from the start, so the installation check passes.
            Meter(0, 1000000);
            Connector(0, 1);
        }

        public void Send(string json) =>
            _fake.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>Cable level 0-4 and the controller's state number.</summary>
        public void Connector(int cable, ConnectorStateEnum state) =>
            Send($"{{\"driver\":\"ConnectorsController\",\"id\":1,\"cableStatus\":{cable},\"status\":{(int)state}}}");

        public void Connector(int cable, int state) => Connector(cable, (ConnectorStateEnum)state);

        public void Rfid(string idTag) => Send($"{{\"driver\":\"NfcRfidReader\",\"idTag\":\"{idTag}\"}}");

        /// <summary>Phase current in A and the meter reading (mWh).</summary>
        public void Meter(float current, ulong meterValue) =>
            Send("{\"driver\":\"EnergyMeterDispatcher\",\"evseId\":1,\"frequency\":50,\"voltage\":{\"L1\":230,\"L2\":230,\"L3\":230}," +
                 $"\"current\":{{\"L1\":{current},\"L2\":{current},\"L3\":{current},\"N\":0}},\"meterValue\":{{\"L1\":0,\"L2\":0,\"L3\":0,\"Total\":{meterValue}}}}}");

        /// <summary>The next frame from the charge point that contains all the texts.</summary>
        public string WaitFrame(int seconds, params string[] texts)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (Cs.Frames.TryTake(out var frame, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                _frames.Add(frame);
                if (frame.StartsWith("<<") && texts.All(frame.Contains))
                    return frame;
            }
            throw new TimeoutException("no frame with " + string.Join(", ", texts));
        }

        public IEnumerable<string> SeenFrames => _frames;

        /// <summary>The next message of the fake drivers that contains the text.</summary>
        public string WaitNotification(int seconds, string text)
        {
            var buffer = new byte[8192];
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                var result = _fake.ReceiveAsync(buffer, cancel.Token).Result;
                var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                if (message.Contains(text))
                    return message;
            }
        }

        public void Dispose()
        {
            _fake.Dispose();
            Cs.Dispose();
            Directory.SetCurrentDirectory(_oldDir);
        }
    }
}
