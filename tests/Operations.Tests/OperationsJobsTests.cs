using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common.BE;

namespace Operations.Tests
{
    [Collection("operations")]
    public class OperationsJobsTests
    {
        /// <summary>
        /// Start-up with -c, a rejected card, a session charged with an accepted card and ended by
        /// unplugging, and a Reset from the central system that ends Main.
        /// </summary>
        [Fact]
        public void StartsChargesAndStopsOnReset()
        {
            using var run = new OperationsRun(null, "-c");

            run.WaitFrame(20, "BootNotification");
            Assert.True(File.Exists("state/zenvibex/ChargePoint.db"));
            Assert.True(File.Exists("config/zenvibex/Default/SettingsDescriptions.txt"));
            Assert.NotEmpty(Directory.GetFiles("config/zenvibex/Default", "Operations_*.json"));
            run.WaitFrame(10, "StatusNotification", "\"connectorId\":1", "\"status\":\"Available\"");

            run.Rfid("TAG2");
            run.WaitFrame(5, "Authorize", "TAG2");
            System.Threading.Thread.Sleep(500);

            run.Rfid("TAG1");
            run.WaitFrame(5, "Authorize", "TAG1");
            run.Connector(2, ConnectorStateEnum.WaitingForCableInCar);
            // The controller starts charging only when the accepted card has it started.
            run.WaitNotification(5, "StartChargingMessage");
            run.Connector(3, ConnectorStateEnum.WaitingForCarToStart);
            run.Connector(4, ConnectorStateEnum.Charging);
            var start = run.WaitFrame(10, "StartTransaction");
            Assert.Contains("\"idTag\":\"TAG1\"", start);
            Assert.DoesNotContain(run.SeenFrames, f => f.Contains("StartTransaction") && f.Contains("TAG2"));

            run.Meter(16, 3500000);
            System.Threading.Thread.Sleep(300);
            run.Connector(0, ConnectorStateEnum.Available);
            var stop = run.WaitFrame(10, "StopTransaction");
            Assert.Contains("\"meterStop\":3500", stop);
            Assert.Contains("\"reason\":\"EVDisconnected\"", stop);
            var session = ChargingSessionRepositoryFactory.Create().GetChargingSession(1);
            Assert.Equal(2.5f, session.ActiveEnergyConsumed);

            run.Cs.SendCommand("Reset", JObject.Parse("{\"type\":\"Hard\"}"), TimeSpan.FromSeconds(5)).Wait();
            Assert.True(run.Join(TimeSpan.FromSeconds(15)), "Main did not return after Reset");
        }

        /// <summary>
        /// A card sent in the local list charges while the central system is unreachable.
        /// </summary>
        [Fact]
        public void LocalListCardChargesOffline()
        {
            using var run = new OperationsRun(s =>
            {
                s.Authorization.OcppLocalAuthListEnabled = true;
                s.Authorization.LocalAuthorizeOffline = true;
            });
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");
            var answer = run.Cs.SendCommand("SendLocalList", JObject.Parse(
                "{\"listVersion\":1,\"updateType\":\"Full\",\"localAuthorizationList\":[{\"idTag\":\"TAG3\",\"idTagInfo\":{\"status\":\"Accepted\"}}]}"),
                TimeSpan.FromSeconds(5)).Result;
            Assert.Contains("Accepted", answer);
            run.Cs.Dispose();

            run.Rfid("TAG3");
            run.Connector(2, ConnectorStateEnum.WaitingForCableInCar);
            run.WaitNotification(15, "StartChargingMessage");
        }

        /// <summary>
        /// Remote commands reach the event thread: a reservation is honoured and cancelled,
        /// availability, TriggerMessage without a connector, a charging profile's limit, a remote
        /// start without a connector id and UnlockConnector ending the session.
        /// </summary>
        [Fact]
        public void RemoteCommandsChangeTheCharger()
        {
            using var run = new OperationsRun(null);
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");
            Assert.Contains("Accepted", run.Command("ReserveNow", "{\"connectorId\":1,\"expiryDate\":\"2099-01-01T00:00:00Z\",\"idTag\":\"TAG3\",\"reservationId\":7}"));
            run.WaitFrame(5, "StatusNotification", "\"status\":\"Reserved\"");
            Assert.Contains("Rejected", run.Command("RemoteStartTransaction", "{\"idTag\":\"TAG1\"}"));
            Assert.Contains("Accepted", run.Command("CancelReservation", "{\"reservationId\":7}"));
            run.WaitFrame(5, "StatusNotification", "\"status\":\"Available\"");

            Assert.Contains("Accepted", run.Command("ChangeAvailability", "{\"connectorId\":1,\"type\":\"Inoperative\"}"));
            run.WaitFrame(5, "StatusNotification", "\"status\":\"Unavailable\"");
            Assert.Contains("Accepted", run.Command("ChangeAvailability", "{\"connectorId\":1,\"type\":\"Operative\"}"));
            run.WaitFrame(5, "StatusNotification", "\"status\":\"Available\"");

            Assert.Contains("Accepted", run.Command("TriggerMessage", "{\"requestedMessage\":\"BootNotification\"}"));
            run.WaitFrame(5, "BootNotification");

            Assert.Contains("Accepted", run.Command("SetChargingProfile", "{\"connectorId\":1,\"csChargingProfiles\":{\"chargingProfileId\":1,\"stackLevel\":1," +
                "\"chargingProfilePurpose\":\"TxDefaultProfile\",\"chargingProfileKind\":\"Absolute\",\"chargingSchedule\":{\"chargingRateUnit\":\"A\"," +
                "\"chargingSchedulePeriod\":[{\"startPeriod\":0,\"limit\":10}]}}}"));
            Assert.Contains("Accepted", run.Command("RemoteStartTransaction", "{\"idTag\":\"TAG1\"}"));
            run.Connector(2, ConnectorStateEnum.WaitingForCableInCar);
            run.WaitNotification(5, "StartChargingMessage");
            run.Connector(4, ConnectorStateEnum.Charging);
            run.WaitFrame(10, "StartTransaction", "TAG1");
            // The profile's limit applies once the session runs.
            if (!run.Notifications.Any(n => n.Contains("\"target\":10")))
                run.WaitNotification(5, "\"target\":10");

            Assert.Contains("Unlocked", run.Command("UnlockConnector", "{\"connectorId\":1}"));
            Assert.Contains("\"reason\":\"UnlockCommand\"", run.WaitFrame(10, "StopTransaction"));
        }

        /// <summary>
        /// G6P: connector 1 made inoperative leaves connector 2 usable; a remote start there is accepted.
        /// </summary>
        [Fact]
        public void G6PInoperativeConnector1LeavesConnector2Usable()
        {
            using var run = new OperationsRun(null, "--model", "G6P");
            run.WaitFrame(20, "StatusNotification", "\"connectorId\":1", "\"status\":\"Available\"");
            run.BringUpConnector2();
            // 8 s: longer than the service's own 5 s wait, so its answer is seen.
            Assert.Contains("Accepted", run.Command("ChangeAvailability", "{\"connectorId\":1,\"type\":\"Inoperative\"}", 8));
            run.WaitFrame(5, "StatusNotification", "\"connectorId\":1", "\"status\":\"Unavailable\"");
            Assert.Contains("Accepted", run.Command("RemoteStartTransaction", "{\"connectorId\":2,\"idTag\":\"TAG1\"}", 8));
        }

        /// <summary>
        /// Connector 1 made inoperative by the central system is still unavailable after a restart.
        /// </summary>
        [Fact]
        public void InoperativeConnectorStaysUnavailableAfterRestart()
        {
            using var run = new OperationsRun(null);
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");
            Assert.Contains("Accepted", run.Command("ChangeAvailability", "{\"connectorId\":1,\"type\":\"Inoperative\"}"));
            run.WaitFrame(5, "StatusNotification", "\"status\":\"Unavailable\"");
            run.Command("Reset", "{\"type\":\"Hard\"}");
            Assert.True(run.Join(TimeSpan.FromSeconds(15)), "Main did not return after Reset");

            run.Restart();
            run.WaitFrame(30, "BootNotification");
            // The first report may still be Preparing, before the board tells the socket is free.
            string status;
            do status = run.WaitFrame(20, "StatusNotification", "\"connectorId\":1");
            while (status.Contains("\"status\":\"Preparing\""));
            Assert.Contains("\"status\":\"Unavailable\"", status);
        }

        /// <summary>
        /// A second remote start while the first one's authorization is accepted is rejected at once.
        /// </summary>
        [Fact]
        public void SecondRemoteStartIsRejectedAtOnce()
        {
            using var run = new OperationsRun(null);
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");
            Assert.Contains("Accepted", run.Command("RemoteStartTransaction", "{\"connectorId\":1,\"idTag\":\"TAG1\"}"));
            // The event thread answers within 3 s; the service itself gives up only after 5 s.
            Assert.Contains("Rejected", run.Command("RemoteStartTransaction", "{\"connectorId\":1,\"idTag\":\"TAG1\"}", 3));
        }

        /// <summary>
        /// A remote stop stops the fake connector too, and its end of charging starts no session
        /// without a new authorization.
        /// </summary>
        [Fact]
        public void RemoteStopStartsNoUnauthorizedSession()
        {
            using var run = new OperationsRun(null);
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");
            run.ChargeWith("TAG1");
            run.WaitFrame(10, "StartTransaction", "TAG1");
            run.WaitFrame(10, "StatusNotification", "\"status\":\"Charging\"");

            Assert.Contains("Accepted", run.Command("RemoteStopTransaction", "{\"transactionId\":1}"));
            run.WaitFrame(10, "StopTransaction");
            Assert.Contains($"\"state\":{(int)ConnectorStateEnum.Finishing}", run.WaitNotification(5, "SetStateMessage"));
            run.Connector(4, ConnectorStateEnum.ChargingEnded);
            Assert.Throws<TimeoutException>(() => run.WaitFrame(3, "StartTransaction"));
        }

        /// <summary>
        /// Modbus TCP: the status registers read; a start written as an id tag, the setpoint, the
        /// fallback current, the departure time, the system time and the stop take effect.
        /// </summary>
        [Fact]
        public void ModbusWritesTakeEffect()
        {
            using var run = new OperationsRun(null);
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");
            Assert.NotEqual(0, run.Modbus(4, 1000, 2)[0]);
            var status = run.Modbus(4, 50, 1)[0];

            run.Modbus(16, 12, 5, 0x5441, 0x4731, 0, 0, 0);
            run.WaitFrame(5, "Authorize", "TAG1");
            run.Connector(2, ConnectorStateEnum.WaitingForCableInCar);
            run.WaitNotification(5, "StartChargingMessage");
            run.Connector(4, ConnectorStateEnum.Charging);
            run.WaitFrame(10, "StartTransaction", "TAG1");
            Assert.NotEqual(status, run.Modbus(4, 50, 1)[0]);

            run.Modbus(16, 4, 2, OperationsRun.FloatWords(8));
            run.WaitNotification(5, "\"target\":8");
            run.Modbus(16, 8, 2, OperationsRun.FloatWords(7));
            run.WaitNotification(5, "\"target\":7");

            long departure = DateTimeOffset.UtcNow.AddHours(5).ToUnixTimeSeconds();
            run.Modbus(16, 20, 4, 0, 0, (ushort)(departure >> 16), (ushort)departure);
            System.Threading.Thread.Sleep(500);
            var words = run.Modbus(4, 36, 4);
            Assert.Equal(departure, ((long)words[2] << 16) | words[3]);
            run.Modbus(16, 1002, 4, 0, 0, 0x6000, 0);
            run.WaitLog(5, $"inch-priv time {0x60000000}");

            run.Modbus(16, 10, 2, 0, 1);
            run.WaitFrame(10, "StopTransaction");
        }

        /// <summary>
        /// With power management on, Operations reports its charging connector to the PM service
        /// (PowerManagement.Service), which gives it the cluster's 10 A as the connector's setpoint.
        /// </summary>
        [Fact]
        public void PowerManagementLimitIsApplied()
        {
            using var run = new OperationsRun(s => s.PowerManagement.PrimaryMaster.IsEnabled = true);
            File.WriteAllText("config/zenvibex/PowerManagement_ClusterSettings_v7.json", "{\"IsEnabled\":true,\"Slaves\":[]}");
            File.WriteAllText("config/zenvibex/PowerManagement_BuildingPowerSupplyLimitsSettings_v7.json", "{\"MaxBuildingCurrentL1\":10,\"MaxBuildingCurrentL2\":10," +
                "\"MaxBuildingCurrentL3\":10,\"MaxClusterCurrentL1\":10,\"MaxClusterCurrentL2\":10,\"MaxClusterCurrentL3\":10}");
            run.StartProgram("Zenvibex.Charging.PowerManagement.Service", "-T", "Console");
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");

            run.ChargeWith("TAG1");
            run.Meter(16, 1000000);
            run.WaitFrame(10, "StartTransaction", "TAG1");
            // Applied once the initial charging period is over; received at once.
            run.WaitLog(15, "10 A from SmartCluster");
        }

        /// <summary>
        /// A connector's maximum current set over the web API during a charge reaches the controller at once.
        /// </summary>
        [Fact]
        public void WebSettingChangeReachesTheChargingConnector()
        {
            using var run = new OperationsRun(null);
            run.WaitFrame(20, "StatusNotification", "\"status\":\"Available\"");
            run.ChargeWith("TAG1");
            run.Meter(16, 1000000);
            run.WaitLog(45, "Initial charging complete");

            using var web = new HttpClient();
            JObject Post(string path, params string[] form) => JObject.Parse(web.PostAsync("http://localhost:37935/api/" + path, new FormUrlEncodedContent(
                Enumerable.Range(0, form.Length / 2).ToDictionary(i => form[2 * i], i => form[2 * i + 1]))).Result.Content.ReadAsStringAsync().Result);
            var auth = "?auth=" + Post("login", "email", "admin", "password", "admin")["token"];
            Assert.Equal(0, (int)Post("configurationOperations" + auth, "Evses[0].Connectors[0].CustomMaxCurrent", "10")["errorCode"]);
            run.WaitNotification(5, "\"target\":10");
        }

        /// <summary>
        /// G6P: two EVSEs start; while connector 1 charges with one card, another card swiped after
        /// the cable went into connector 2 charges there and leaves the first session running.
        /// </summary>
        [Fact]
        public void G6PChargesOnConnector2()
        {
            using var run = new OperationsRun(null, "--model", "G6P");
            run.Cs.AcceptedIdTags.Add("TAG2");
            run.WaitFrame(20, "StatusNotification", "\"connectorId\":1", "\"status\":\"Available\"");
            run.Connector(2, ConnectorStateEnum.WaitingForCableInCar);
            System.Threading.Thread.Sleep(500);
            run.Rfid("TAG2");
            Assert.Contains("\"id\":1", run.WaitNotification(5, "StartChargingMessage"));
            run.Connector(4, ConnectorStateEnum.Charging);
            run.WaitFrame(10, "StartTransaction", "TAG2");
            run.BringUpConnector2();
            run.Send("{\"driver\":\"ConnectorsController\",\"id\":2,\"cableStatus\":2,\"status\":2}");
            System.Threading.Thread.Sleep(500);
            run.Rfid("TAG1");
            Assert.Contains("\"id\":2", run.WaitNotification(5, "StartChargingMessage"));
            run.Send("{\"driver\":\"ConnectorsController\",\"id\":2,\"cableStatus\":4,\"status\":4}");
            Assert.Contains("\"connectorId\":2", run.WaitFrame(10, "StartTransaction", "TAG1"));
            Assert.DoesNotContain(run.SeenFrames, f => f.Contains("StopTransaction"));
        }
    }
}
