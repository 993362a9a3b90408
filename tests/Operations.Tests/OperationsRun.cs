using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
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
    /// Operations in its own process, in a temporary current directory, beside the central system
    /// stand-in; the board is driven through the fake drivers' WebSocket (37939). The programs'
    /// console goes to Log and, at the end, to operations.log there.
    /// </summary>
    internal sealed class OperationsRun : IDisposable
    {
        public const int CsPort = 18181;
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private ClientWebSocket _fake = new ClientWebSocket();
        private readonly List<string> _frames = new List<string>();
        public readonly CentralSystemServer Cs = new CentralSystemServer(CsPort);
        public readonly System.Diagnostics.Process Main;
        private readonly string[] _mainArgs;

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
            Directory.CreateDirectory("config/zenvibex/Factory");
            // The factory operator (admin/admin) for the web API.
            File.Copy(Path.Combine(root, "config/zenvibex/Factory/Operations_OperatorsSettings_v9.json"), "config/zenvibex/Factory/Operations_OperatorsSettings_v9.json");
            foreach (var file in Directory.GetFiles("cfg", "Operations_*Authorization*").Concat(Directory.GetFiles("cfg", "Operations_CentralSystem*"))
                         .Concat(configure == null ? new string[0] : Directory.GetFiles("cfg", "Operations_*").Where(f => !f.Contains("Evses"))).Distinct())
                File.Copy(file, Path.Combine("config/zenvibex", Path.GetFileName(file)));
            ChargePointSettingsProvider.Reset();

            Cs.AcceptedIdTags.Add("TAG1");
            Cs.Start();
            _mainArgs = args.Concat(new[] { "--useFakeDrivers", "-T", "Console", "-L", "Verbose" }).ToArray();
            if (!_mainArgs.Contains("--model"))
                _mainArgs = _mainArgs.Concat(new[] { "--model", "G7" }).ToArray();
            // Main in its own process: the program's providers are process-wide singletons.
            Main = StartProgram("Zenvibex.Charging.ChargePoint.Operations", _mainArgs);

            BringUpBoard();
        }

        /// <summary>Starts Operations again in the same folder after it ended, with the first start's arguments.</summary>
        public void Restart()
        {
            StartProgram("Zenvibex.Charging.ChargePoint.Operations", _mainArgs);
            _fake.Dispose();
            _fake = new ClientWebSocket();
            BringUpBoard();
        }

        private void BringUpBoard()
        {
            // A loaded machine may take long to start the program; stop both programs if it never serves.
            for (int i = 0; i < 600 && _fake.State != WebSocketState.Open; i++)
            {
                try { _fake.ConnectAsync(new Uri("ws://localhost:37939/"), CancellationToken.None).Wait(); }
                catch (AggregateException) { _fake = new ClientWebSocket(); Thread.Sleep(100); }
            }
            if (_fake.State != WebSocketState.Open)
            {
                Dispose();
                throw new TimeoutException("Operations did not serve its fake drivers");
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

        /// <summary>Sends a central-system command and returns the charge point's answer frame.</summary>
        public string Command(string action, string json, int seconds = 5) =>
            Cs.SendCommand(action, Newtonsoft.Json.Linq.JObject.Parse(json), TimeSpan.FromSeconds(seconds)).Result;

        /// <summary>G6P: the second EVSE's meter shows mains voltage and its socket is free, until it is Available.</summary>
        public void BringUpConnector2()
        {
            Send("{\"driver\":\"EnergyMeterDispatcher\",\"evseId\":2,\"frequency\":50,\"voltage\":{\"L1\":230,\"L2\":230,\"L3\":230}}");
            Send("{\"driver\":\"ConnectorsController\",\"id\":2,\"cableStatus\":0,\"status\":1}");
            WaitFrame(20, "StatusNotification", "\"connectorId\":2", "\"status\":\"Available\"");
        }

        public void Rfid(string idTag) => Send($"{{\"driver\":\"NfcRfidReader\",\"idTag\":\"{idTag}\"}}");

        /// <summary>The card, then the cable, until connector 1 charges.</summary>
        public void ChargeWith(string idTag)
        {
            Rfid(idTag);
            Connector(2, ConnectorStateEnum.WaitingForCableInCar);
            WaitNotification(5, "StartChargingMessage");
            Connector(4, ConnectorStateEnum.Charging);
        }

        /// <summary>Phase current in A and the meter reading (mWh).</summary>
        public void Meter(float current, ulong meterValue) =>
            Send("{\"driver\":\"EnergyMeterDispatcher\",\"evseId\":1,\"frequency\":50,\"voltage\":{\"L1\":230,\"L2\":230,\"L3\":230}," +
                 "\"powerFactor\":{\"L1\":1,\"L2\":1,\"L3\":1,\"Total\":1}," + $"\"current\":{{\"L1\":{current},\"L2\":{current},\"L3\":{current},\"N\":0}},\"meterValue\":{{\"L1\":0,\"L2\":0,\"L3\":0,\"Total\":{meterValue}}}}}");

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

        public readonly List<string> Notifications = new List<string>();
        public readonly List<string> Log = new List<string>();

        /// <summary>Waits for a line of the program's console log holding the text.</summary>
        public string WaitLog(int seconds, string text)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100))
                lock (Log)
                    if (Log.FirstOrDefault(l => l != null && l.Contains(text)) is string line)
                        return line;
            throw new TimeoutException("no log line with " + text);
        }

        /// <summary>One Modbus TCP request to 37933 (function, start, count or value, data words); the reply's words.</summary>
        public ushort[] Modbus(byte function, int start, int count, params ushort[] words)
        {
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", 37933);
            var pdu = new List<byte> { function, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count };
            if (function == 16)
                pdu.Add((byte)(2 * words.Length));
            pdu.AddRange(words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }));
            var frame = new byte[] { 0, 1, 0, 0, (byte)((pdu.Count + 1) >> 8), (byte)(pdu.Count + 1), 1 }.Concat(pdu).ToArray();
            var stream = client.GetStream();
            stream.Write(frame);
            var reply = new byte[260];
            int n = stream.Read(reply);
            Assert.Equal(function, reply[7]);
            return function != 3 && function != 4 ? new ushort[0]
                : Enumerable.Range(0, reply[8] / 2).Select(i => (ushort)((reply[9 + 2 * i] << 8) | reply[10 + 2 * i])).ToArray();
        }

        public static ushort[] FloatWords(float value)
        {
            int bits = BitConverter.SingleToInt32Bits(value);
            return new[] { (ushort)(bits >> 16), (ushort)bits };
        }

        /// <summary>The next message of the fake drivers that contains the text.</summary>
        public string WaitNotification(int seconds, string text)
        {
            var buffer = new byte[8192];
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                var result = _fake.ReceiveAsync(buffer, cancel.Token).Result;
                var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                Notifications.Add(message);
                if (message.Contains(text))
                    return message;
            }
        }

        /// <summary>Starts a program of the build in the current directory; its console goes to Log.</summary>
        public System.Diagnostics.Process StartProgram(string assembly, params string[] args)
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            var process = System.Diagnostics.Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (Log) Log.Add(e.Data); };
            process.BeginOutputReadLine();
            _programs.Add(process);
            return process;
        }

        private readonly List<System.Diagnostics.Process> _programs = new List<System.Diagnostics.Process>();

        public bool Join(TimeSpan timeout) => Main.WaitForExit(timeout);

        public void Dispose()
        {
            foreach (var program in _programs.Where(p => !p.HasExited))
                program.Kill();
            lock (Log)
                File.WriteAllLines("operations.log", Log.Where(l => l != null));
            _fake.Dispose();
            Cs.Dispose();
            Directory.SetCurrentDirectory(_oldDir);
        }
    }
}
