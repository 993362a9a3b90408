using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Stubs.CentralSystem;
using Xunit;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Comm.ChargePoint;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using SetChargingProfileRequest = Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages.SetChargingProfileRequest;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.DAL;

namespace Ocpp.Tests
{
    /// <summary>
    /// The charge point's OCPP 1.6 link, as OperationsManager joins it (CommHandlerProvider with its
    /// sender, dispatcher and OCPP-J client), against the central-system stand-in on loopback.
    /// </summary>
    [Collection("Ocpp")]
    public class OcppTests : IDisposable
    {
        // One working directory for the run: handlers of earlier tests may still touch the database.
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "ocpp-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each test instance gets its own port, so a lingering server from another test does not
        /// collide.
        /// </summary>
        private readonly int _port = FreePort();
        /// <summary>
        /// Both are kept so that Dispose can stop whatever the test started.
        /// </summary>
        private CentralSystemServer _cs;
        private ICommHandler _handler;

        public OcppTests()
        {
            Directory.CreateDirectory(Dir);
            // Relative paths such as the database file resolve under Dir.
            Directory.SetCurrentDirectory(Dir);
            var settings = new ChargePointSettings();
            settings.CentralSystem.CommunicationEnabled = true;
            settings.CentralSystem.Identity = "CP1";
            settings.CentralSystem.Client.Servers[0].Url = $"ws://127.0.0.1:{_port}/ocpp";
            settings.CentralSystem.Client.Servers[0].Protocol = CentralSystemCommProtocolType.OCPP1_6J;
            // Short retry and timeout values keep outage and retry tests within seconds.
            settings.CentralSystem.Client.RetryInterval = TimeSpan.FromMilliseconds(500);
            settings.CentralSystem.Client.ConnectionTimeOut = TimeSpan.FromMilliseconds(300);
            settings.CentralSystem.Client.WebSocketMessageTimeOut = TimeSpan.FromSeconds(3);
            // Settings are in place before StartHandler asks CommHandlerProvider for its instance.
            ChargePointSettingsProvider.SetTestSettings(settings);
            DriverProvider.InitialiseFake(settings, false);
            PrivilegeHelperProvider.SetForTest(new Zenvibex.Charging.Common.Fakes.PrivilegeHelper());
            // A database per test: handlers of earlier tests keep resending from theirs.
            var db = DatabaseSettingsProvider.GetSettings();
            DatabaseSettingsProvider.SetForTest(new DatabaseSettings(db.InitScript, $"state/{Guid.NewGuid():N}.db", db.DatabaseVersion));
            // Without a reset, Instance would return the handler of an earlier test.
            CommHandlerProvider.Reset();
        }

        public void Dispose()
        {
            // Handler and server may be null when a test never started them, as in the SOAP test.
            _handler?.Stop();
            _cs?.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private CentralSystemServer StartCs(params string[] bootStatuses)
        {
            _cs = new CentralSystemServer(_port) { Interval = 1 };
            // T1 is the id tag the remote start test uses.
            _cs.AcceptedIdTags.Add("T1");
            // Boot answers replace the server's defaults only when given.
            if (bootStatuses.Length > 0)
            {
                _cs.BootStatuses.Clear();
                _cs.BootStatuses.AddRange(bootStatuses);
            }
            _cs.Start();
            return _cs;
        }

        private ICommHandler StartHandler()
        {
            _handler = CommHandlerProvider.Instance;
            _handler.Start();
            return _handler;
        }

        private static void WaitFor(Func<bool> condition, int seconds = 8)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 50 ms; the final assert re-checks the condition, so a timeout fails the
            // test.
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Theory]
        [InlineData("Accepted", BootStateEnum.Accepted, 1)]
        [InlineData("Pending,Accepted", BootStateEnum.Accepted, 2)]
        [InlineData("Rejected", BootStateEnum.Rejected, 1)]
        public void BootNotification_EndsInTheCentralSystemsAnswer(string answers, BootStateEnum expected, int boots)
        {
            // For "Pending,Accepted", the server answers the first boot with Pending, so the
            // charge point boots twice before it is accepted.
            var cs = StartCs(answers.Split(','));
            var handler = StartHandler();

            WaitFor(() => handler.BootState == expected);
            // "<< " marks frames received from the charge point, and "[2," is an OCPP-J CALL.
            var bootFrames = cs.Frames.Where(f => f.StartsWith("<< [2,") && f.Contains(",\"BootNotification\",")).ToList();
            Assert.Equal(boots, bootFrames.Count);
            Assert.Contains("\"chargePointVendor\":\"Zenvibex\"", bootFrames[0]);
            Assert.Equal("ocpp1.6", cs.LastSubProtocol);
            Assert.Equal("CP1", cs.ChargeBoxIdentity);
        }

        [Fact]
        public void CallError_ReachesTheSenderAsProtocolFault()
        {
            var cs = StartCs();
            var handler = StartHandler();
            WaitFor(() => handler.BootState == BootStateEnum.Accepted);
            // From now on the server answers DataTransfer with a CallError.
            cs.FailActions.Add("DataTransfer");

            var call = new DataTransferCall { Request = new DataTransferRequest { VendorId = "Zenvibex", MessageId = "x" } };
            var started = DateTime.UtcNow;
            handler.SendSync(call);

            // A fault (not a timeout) is a protocol error: it counts as a retry and comes back at once.
            Assert.Null(call.Response);
            Assert.Equal(1, call.NumRetries);
            // Under two seconds, well inside the 3 s message timeout, so no timeout was waited
            // out.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(2));
        }

        [Fact]
        public void CallMadeOffline_IsQueuedAndResentOnceTheCentralSystemIsBack()
        {
            StartCs();
            var handler = StartHandler();
            WaitFor(() => handler.BootState == BootStateEnum.Accepted);
            // The server goes away, and the handler's next call is made while it is disconnected.
            _cs.Dispose();
            WaitFor(() => handler.CommunicationStatus != Zenvibex.Charging.ChargePoint.Common.BE.CentralSystemCommunicationStatus.Connected
                          || !_cs.IsConnected);

            var call = new StatusNotificationCall
            {
                Request = new StatusNotificationRequest
                {
                    ConnectorId = 1, Status = Zenvibex.Charging.Common.BE.ChargePointStatus.Available,
                    ErrorCode = ChargePointErrorCode.NoError, Timestamp = DateTime.UtcNow
                }
            };
            handler.SendSync(call);
            // The call made while offline comes back without a response.
            Assert.Null(call.Response);

            // A new server on the same port; the queued call must arrive within 10 seconds.
            var cs = StartCs();
            WaitFor(() => cs.Frames.Any(f => f.StartsWith("<< [2,") && f.Contains(",\"StatusNotification\",")), 10);
        }

        [Fact]
        public void RemoteStartTransaction_FromTheCentralSystem_ReachesTheCore()
        {
            var cs = StartCs();
            var handler = StartHandler();
            // Every call on the IChargePointServiceCore proxy lands in RecordingCore.Invoke.
            var core = DispatchProxy.Create<IChargePointServiceCore, RecordingCore>();
            handler.InjectChargePointServiceCore(core);
            // The command can only be sent once the charge point is connected.
            WaitFor(() => cs.IsConnected);

            var reply = cs.SendCommand("RemoteStartTransaction", JObject.Parse("{\"connectorId\":2,\"idTag\":\"T1\"}"), TimeSpan.FromSeconds(5)).Result;

            // An OCPP-J CALLRESULT is [3, id, payload], so index 2 is the payload.
            Assert.Equal("Accepted", (string)JArray.Parse(reply)[2]["status"]);
            // The proxy is a RecordingCore, so it is cast through object to read its Calls.
            var p = (RemoteStartTransactionParams)((RecordingCore)(object)core).Calls.Single(c => c.Method == "RemoteStartTransaction").Arg;
            Assert.Equal(2, p.ConnectorId);
            Assert.Equal("T1", p.IdTag.ToString());
        }

        [Fact]
        public void SoapCommand_IsAnsweredByTheChargePointsSoapHandler()
        {
            var core = DispatchProxy.Create<IChargePointServiceCore, RecordingCore>();
            var handler = ChargePointServiceSoapHanderFactory.Create(CentralSystemCommProtocolType.OCPP1_6S, core);
            var request =
                "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
                "<s:Header><a:MessageID>urn:uuid:1</a:MessageID><chargeBoxIdentity xmlns=\"urn://Ocpp/Cp/2015/10/\">CP1</chargeBoxIdentity></s:Header>" +
                "<s:Body><unlockConnectorRequest xmlns=\"urn://Ocpp/Cp/2015/10/\"><connectorId>1</connectorId></unlockConnectorRequest></s:Body></s:Envelope>";

            var reply = handler.GetWebServiceResponse(request);

            Assert.Contains("<status>Unlocked</status>", reply);
            Assert.Contains("/UnlockConnectorResponse", reply);
            // The SOAP side hands the connector id to the core as the string "1".
            Assert.Equal("1", ((UnlockConnectorParams)((RecordingCore)(object)core).Calls.Single().Arg).ConnectorId);
        }
    }

    public class AdapterTests
    {
        [Fact]
        public void SetChargingProfile_KeepsUnsetFieldsUnsetAndTakesSeconds()
        {
            var core = DispatchProxy.Create<IChargePointServiceCore, RecordingCore>();
            var adapter = new Ocpp16ChargePointServiceAdapter();
            adapter.InjectChargePointServiceCore(core);
            // The JSON sets neither transactionId nor duration, so both must stay null.
            // startPeriod 3600 seconds becomes one hour.
            var request = JObject.Parse("{connectorId:1,csChargingProfiles:{chargingProfileId:7,stackLevel:0," +
                    "chargingProfilePurpose:'TxDefaultProfile',chargingProfileKind:'Recurring',recurrencyKind:'Daily'," +
                    "chargingSchedule:{chargingRateUnit:'A',chargingSchedulePeriod:[{startPeriod:3600,limit:10.5}]}}}")
                .ToObject<SetChargingProfileRequest>(new Newtonsoft.Json.JsonSerializer());

            adapter.SetChargingProfile(request);

            var profile = ((SetChargingProfileParams)((RecordingCore)(object)core).Calls.Single().Arg).ChargingProfile;
            Assert.Null(profile.TransactionId);
            Assert.Equal(Zenvibex.Charging.ChargePoint.Common.BE.RecurrencyKind.Daily, profile.Recurrency);
            Assert.Null(profile.ChargingSchedule.Duration);
            Assert.Equal(TimeSpan.FromHours(1), profile.ChargingSchedule.ChargingSchedulePeriod[0].StartPeriod);
            Assert.Equal(10.5m, profile.ChargingSchedule.ChargingSchedulePeriod[0].Limit);
        }
    }

    /// <summary>Service core that records each command and answers the first status of its enum.</summary>
    public class RecordingCore : DispatchProxy
    {
        /// <summary>
        /// Concurrent, because commands can arrive on the handler's threads.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<(string Method, object Arg)> Calls { get; } = new();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // Records the first argument, or null when the method takes none.
            Calls.Enqueue((targetMethod.Name, args.FirstOrDefault()));
            // Value-type results get their default, so an enum result is its member with value 0.
            // Reference and void results return null.
            return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType)
                : null;
        }
    }
}
