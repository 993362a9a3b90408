/*
 * Drives the charge point web API end to end through WebTestBase. Api is called with key-value
 * pairs and its reply read as Json. Raw sends raw bytes and returns the status, the body and its
 * text. Most tests log in first and append the token as the auth query parameter. They then check
 * the status pages, configuration changes with backup and restore, culture and CA certificate
 * upload and delete, firmware refusal, network status, commands reaching EventThread in call
 * order, log download and the OCPP 1.6 SOAP endpoint. initialData, culture reads and
 * increaseOperationsLogs are sent without a token.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;

namespace Web.Tests
{
    [Collection("web")]
    public class StatusAndControlJobsTests : WebTestBase
    {
        /// <summary>
        /// Raw is used where the body is not form pairs or the reply is not plain JSON, such as
        /// zip, PEM, SOAP and bad firmware bytes. It blocks on the response and decodes the body as
        /// UTF-8 for text checks.
        /// </summary>
        private (HttpStatusCode Status, byte[] Body, string Text) Raw(HttpMethod method, string path, byte[] body = null, string mime = null)
        {
            var message = new HttpRequestMessage(method, BaseUrl + path);
            // The content type is set only when there is a body, so mime is ignored for requests
            // without one.
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                message.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
            }
            var response = Client.Send(message);
            var bytes = response.Content.ReadAsByteArrayAsync().Result;
            return (response.StatusCode, bytes, Encoding.UTF8.GetString(bytes));
        }

        [Fact]
        public void InitialDataGeneralStatusSystemInformationLoadGuardStatusAndClusterStatusAreServed()
        {
            // initialData is read before logging in; on fresh settings it reports a first
            // configuration and anonymous access turned off.
            var initial = Api(HttpMethod.Get, "initialData").Json;
            Assert.True((bool)initial["firstConfiguration"]);
            Assert.False((bool)initial["anonymousAccessEnabled"]);

            var auth = "?auth=" + Login();
            // The snapshot gives every configured EVSE the NoVehicleConnected state, which
            // generalStatus reports as the online status of the first connector.
            EventThreadStateSnapshotProvider.Set(new EventThreadStateSnapshot
            {
                Evses = ChargePointSettingsProvider.Settings.Evses.Select(e => new EvseInfo { EvseId = e.EvseId, State = EvseState.NoVehicleConnected, ChargingData = new ChargingData() }).ToList()
            });
            var general = Api(HttpMethod.Get, "generalStatus" + auth).Json;
            Assert.Equal(EvseState.NoVehicleConnected, Enum.Parse<EvseState>((string)general["evses"][0]["connectors"][0]["onlineData"]["status"]));
            Assert.False((bool)general["powerManagement"]["cluster"]["allChargersConnected"]);

            // In this setup the remaining pages report version 4.0.4, an installed building load
            // guard and an empty cluster list.
            Assert.Equal("4.0.4", (string)Api(HttpMethod.Get, "systemInformation" + auth).Json["operationsVersion"]);
            Assert.True((bool)Api(HttpMethod.Get, "loadGuardStatus" + auth).Json["building"]["isInstalled"]);
            Assert.Empty(Api(HttpMethod.Get, "powerManagementClusterStatus" + auth).Json);
        }

        [Fact]
        public void OperationsConfigurationChangeBackupAndRestore_EvseAndConnectorPathsListed_PowerManagementConfiguration_CultureUploadAndDelete_TimeAndTimeServers_GuiFlavours()
        {
            var auth = "?auth=" + Login();
            // errorCode 0 marks an accepted change; the non-numeric timeout "x" answers 1001.
            Assert.Equal(0, (int)Api(HttpMethod.Post, "configurationOperations" + auth, ("Gui.ChargePointFriendlyCode", "7")).Json["errorCode"]);
            Assert.Equal(1001, (int)Api(HttpMethod.Post, "configurationOperations" + auth, ("Gui.ChargingModeTimeout", "x")).Json["errorCode"]);
            var settings = Api(HttpMethod.Get, "configurationOperations" + auth).Json;
            Assert.Equal("7", (string)settings.Single(s => (string)s["Key"] == "Gui.ChargePointFriendlyCode")["Value"]);
            Assert.Contains(settings, s => ((string)s["Key"]).StartsWith("Evses[0].Connectors[0]."));

            // The backup is a zip of the settings files. Changing the code to 8 and then restoring
            // the backup brings back 7.
            var backup = Raw(HttpMethod.Get, "/api/configurationBackup" + auth);
            Assert.Contains(new ZipArchive(new MemoryStream(backup.Body)).Entries, e => e.Name.StartsWith("Operations_GuiSettings"));
            Api(HttpMethod.Post, "configurationOperations" + auth, ("Gui.ChargePointFriendlyCode", "8"));
            // The restore reply is matched as text, so the space after the colon matters.
            Assert.Contains("\"errorCode\": 0", Raw(HttpMethod.Post, "/api/configurationRestore" + auth, backup.Body, "application/zip").Text);
            Assert.Equal("7", (string)Api(HttpMethod.Get, "configurationOperations" + auth).Json.Single(s => (string)s["Key"] == "Gui.ChargePointFriendlyCode")["Value"]);

            Assert.NotEmpty(Api(HttpMethod.Get, "configurationPowerManagement" + auth).Json);
            Assert.Equal(0, (int)Api(HttpMethod.Post, "configurationPowerManagement" + auth, ("Cluster.IsEnabled", "true")).Json["errorCode"]);

            // The shipped cultures folder is created in the current directory before the upload,
            // and the posted culture holds only a language name.
            Directory.CreateDirectory("app/share/zenvibex/cultures");
            Raw(HttpMethod.Post, "/api/culture/sl-SI" + auth, Encoding.UTF8.GetBytes("{\"Messages\":{\"LangName\":\"Slovenscina\"}}"), "application/json");
            Assert.Equal("Slovenscina", (string)Api(HttpMethod.Get, "culture/sl-SI").Json["Messages"]["LangName"]);
            Api(HttpMethod.Delete, "culture/sl-SI" + auth);
            // After the delete the culture list is empty, so the upload left no other culture
            // behind.
            Assert.Empty(Api(HttpMethod.Get, "culture").Json);

            Assert.NotNull(Api(HttpMethod.Get, "time" + auth).Json["utcTime"]);
            Assert.Equal(0, (int)Api(HttpMethod.Post, "time" + auth, ("time", "2026-12-13T10:00:00Z")).Json["errorCode"]);
            // The servers are posted as one comma-separated string and read back trimmed, in the
            // same order.
            Api(HttpMethod.Post, "timeServers" + auth, ("timeServers", "a.ntp, b.ntp"));
            Assert.Equal(new[] { "a.ntp", "b.ntp" }, Api(HttpMethod.Get, "timeServers" + auth).Json.Select(s => (string)s));
            Assert.Contains("Demo", Api(HttpMethod.Get, "listGuiFlavours" + auth).Json.Select(s => (string)s));
        }

        /// <summary>
        /// Two posted CA certificates are listed with their thumbprints; one is deleted by its thumbprint.
        /// </summary>
        [Fact]
        public void RootCAsAreListedAndDeletedByThumbprint()
        {
            var auth = "?auth=" + Login();
            // Post makes a self-signed 2048-bit RSA certificate valid for one day, uploads it as
            // PEM and returns the thumbprint found in the reply.
            string Post(string name) => (string)JToken.Parse(Raw(HttpMethod.Post, "/api/caCertificate" + auth, Encoding.UTF8.GetBytes(new CertificateRequest("CN=" + name, RSA.Create(2048),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem()), "application/x-pem-file").Text)["certificate"]["thumbprint"];
            var thumbprints = new[] { Post("ca1"), Post("ca2") };
            // Both lists are sorted before comparing, since the listing order is not asserted.
            Assert.Equal(thumbprints.OrderBy(t => t), Api(HttpMethod.Get, "caCertificate" + auth).Json.Select(c => (string)c["thumbprint"]).OrderBy(t => t));
            // Deleting by the first thumbprint leaves only the second certificate listed.
            Assert.Equal(0, (int)Api(HttpMethod.Delete, $"caCertificate/{thumbprints[0]}" + auth).Json["errorCode"]);
            Assert.Equal(thumbprints[1], (string)Api(HttpMethod.Get, "caCertificate" + auth).Json.Single()["thumbprint"]);
        }

        [Fact]
        public void BadFirmwareUploadIsRefused_FirmwareWifiGsmAndCentralSystemStatus_NetworkDiagnosticsResolvesTheHost()
        {
            var auth = "?auth=" + Login();
            Assert.NotNull(Api(HttpMethod.Get, "firmwareUpdateStatus" + auth).Json["status"]);
            // Three arbitrary bytes are refused with 400 and a body containing 1502.
            var upload = Raw(HttpMethod.Post, "/api/firmwareUpdateUpload" + auth, new byte[] { 1, 2, 3 }, "application/octet-stream");
            Assert.Equal(HttpStatusCode.BadRequest, upload.Status);
            Assert.Contains("1502", upload.Text);

            Assert.False((bool)Api(HttpMethod.Get, "wifiStatus" + auth).Json["isUp"]);
            Assert.NotNull(Api(HttpMethod.Get, "gsmStatus" + auth).Json["simPresent"]);
            // With these settings the central system status reports OCPP1_6S, and
            // networkDiagnostics resolves the literal address to itself.
            Assert.Equal(Zenvibex.Charging.ChargePoint.Settings.CentralSystemCommProtocolType.OCPP1_6S, Enum.Parse<Zenvibex.Charging.ChargePoint.Settings.CentralSystemCommProtocolType>((string)Api(HttpMethod.Get, "centralSystemStatus" + auth).Json["protocol"]));
            Assert.Equal("127.0.0.1", (string)Api(HttpMethod.Get, "networkDiagnostics" + auth + "&hostname=127.0.0.1").Json["ResolvedAddress"]);
        }

        [Fact]
        public void ChargingCommandsRestartAndFakeEventReachTheEventThread_LogDownloadHoldsTheLogFiles_OperationsLogsAreIncreased()
        {
            var auth = "?auth=" + Login();
            // All commands target connector 1. testBender answers 0 but queues nothing, so the
            // seven calls here leave six events. Restart shows up as a reboot request, and the
            // fake event arrives as the named internal event.
            Assert.Equal(0, (int)Api(HttpMethod.Post, "stopCharging" + auth, ("connectorId", "1")).Json["errorCode"]);
            Assert.Equal("Accepted", (string)Api(HttpMethod.Post, "changeAvailability" + auth, ("connectorId", "1"), ("type", "Inoperative")).Json["status"]);
            Assert.Equal(0, (int)Api(HttpMethod.Post, "changeChargingMode" + auth, ("connectorId", "1"), ("chargingMode", ChargingMode.Smart.ToString())).Json["errorCode"]);
            Assert.Equal(0, (int)Api(HttpMethod.Post, "changeDepartureTime" + auth, ("connectorId", "1"), ("departureTime", "2026-12-13T18:00:00Z")).Json["errorCode"]);
            Assert.Equal(0, (int)Api(HttpMethod.Post, "testBender" + auth, ("connectorId", "1")).Json["errorCode"]);
            Assert.Equal(0, (int)Api(HttpMethod.Post, "restart" + auth).Json["errorCode"]);
            // The fake event body uses the event type name as its single key, with the event's
            // fields inside it.
            Assert.Equal(HttpStatusCode.OK, Raw(HttpMethod.Post, "/api/fakeEvent" + auth, Encoding.UTF8.GetBytes("{\"ChargePointStoppingInternalEvent\":{\"reason\":\"RestartOperations\"}}"), "application/json").Status);
            Assert.Collection(EventThread.Events.Select(e => e.GetType().Name),
                e => Assert.Equal(nameof(StopChargingTask), e),
                e => Assert.Equal(nameof(ChangeAvailabilityTask), e),
                e => Assert.Equal(nameof(ChangeChargingModeTask), e),
                e => Assert.Equal(nameof(DepartureTimeChangedInternalEvent), e),
                e => Assert.Equal(nameof(ChargePointRebootRequestedInternalEvent), e),
                e => Assert.Equal(nameof(ChargePointStoppingInternalEvent), e));

            Directory.CreateDirectory("log/zenvibex");
            // A dated log file is placed in log/zenvibex, and the downloaded zip holds it as its
            // only entry.
            File.WriteAllText("log/zenvibex/2026-12-13.log", "2026-12-13 10:00:00 first\n2026-12-13 11:00:00 last\n");
            var log = Raw(HttpMethod.Get, "/api/log" + auth);
            Assert.Equal("2026-12-13.log", new ZipArchive(new MemoryStream(log.Body)).Entries.Single().Name);

            // increaseOperationsLogs succeeds without a token and sets TemporarilyIncrease in the
            // persistent charge point state.
            Assert.Equal(0, (int)Api(HttpMethod.Post, "increaseOperationsLogs").Json["errorCode"]);
            Assert.True(Zenvibex.Charging.ChargePoint.DAL.PersistentChargePointStateManager.Get().Logging.TemporarilyIncrease);
        }

        [Fact]
        public void OcppSoapEndpointAnswersAPostedUnlockConnectorAndQueuesTheTask()
        {
            // A SOAP 1.2 envelope with a WS-Addressing message id, carrying the chargeBoxIdentity
            // from the settings, asks to unlock connector 1.
            var request =
                "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
                "<s:Header><a:MessageID>urn:uuid:1</a:MessageID><chargeBoxIdentity xmlns=\"urn://Ocpp/Cp/2015/10/\">" + ChargePointSettingsProvider.Settings.CentralSystem.Identity + "</chargeBoxIdentity></s:Header>" +
                "<s:Body><unlockConnectorRequest xmlns=\"urn://Ocpp/Cp/2015/10/\"><connectorId>1</connectorId></unlockConnectorRequest></s:Body></s:Envelope>";
            // Central system communication is switched on in the settings before the envelope is
            // posted.
            ChargePointSettingsProvider.Settings.CentralSystem.CommunicationEnabled = true;
            var reply = Raw(HttpMethod.Post, "/OCPP1.6/", Encoding.UTF8.GetBytes(request), "application/soap+xml");
            Assert.Equal(HttpStatusCode.OK, reply.Status);
            // The reply text is passed as the failure message so that the whole SOAP answer shows;
            // the request must also have queued exactly one UnlockConnectorTask.
            Assert.True(reply.Text.Contains("<status>Unlocked</status>"), reply.Text);
            Assert.IsType<UnlockConnectorTask>(EventThread.Events.Single());
        }
    }
}
