/*
 * Builds the charge point service core in a fresh temp working directory for each test, with
 * providers reset, and exercises its OCPP operations. These cover configuration changes and reads,
 * local list versions, reservations, charging profile stacking, triggers, diagnostics upload and
 * authorization from the local list. EventThread stands in for the event queue, so reserve and
 * cancel tasks the core queues are finished at once through the shared reservation manager. The
 * tests run serially in the core collection because they change the process working directory and
 * reset static providers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Services.ChargingProfiles;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.Common.BE;

namespace Services.Tests
{
    /// <summary>
    /// Plays the event thread (012): answers the reservation tasks the core queues through the
    /// shared reservation manager, as the EVSE of an Available connector does.
    /// </summary>
    internal sealed class EventThread : IInternalEventQueueAccess
    {
        /// <summary>
        /// Tasks are finished inside Enqueue on the caller's thread, and any other event is
        /// ignored.
        /// </summary>
        public void Enqueue(InternalEvent item)
        {
            var rm = ReservationManagerProvider.GetInstance();
            switch (item)
            {
                case ReserveNowTask t:
                    // The connector is always reported Available, so the outcome rests only on the
                    // reservation manager's own checks.
                    t.TaskFinished(rm.TryReserve(new ConnectorState { ConnectorId = t.ConnectorId, State = ConnectorStateEnum.Available }, t.BackendReservationId, t.IdTag, t.ParentIdTag, t.Expiry,
                        TaskSchedulerServiceProvider.GetService()));
                    break;
                case CancelReservationTask t:
                    // Every cancel task reports success, yet a second CancelReservation is still
                    // Rejected, so that decision is not taken from this answer.
                    t.TaskFinished(true);
                    break;
            }
        }
    }

    /// <summary>
    /// Each test runs in a fresh temp current directory (config/zenvibex, state/zenvibex land
    /// there) with the providers reset; the core is built as 011 builds it.
    /// </summary>
    [CollectionDefinition("core", DisableParallelization = true)]
    public class CoreCollection { }

    [Collection("core")]
    public class CoreTests : IDisposable
    {
        private readonly string _old = Directory.GetCurrentDirectory();
        private readonly string _dir = Directory.CreateTempSubdirectory("services-tests").FullName;
        private readonly IChargePointServiceCore _core;

        public CoreTests()
        {
            // This is set before any provider is used, since the settings and database paths are
            // relative.
            Directory.SetCurrentDirectory(_dir);
            ChargePointSettingsProvider.Reset();
            DatabaseSettingsProvider.Reset();
            ChargePointServiceCoreProvider.Reset();
            ReservationManagerProvider.Reset();
            TaskSchedulerServiceProvider.Reset();
            ChargingProfilesManagerProvider.Reset();
            // Nothing drains the diagnostic queue here (16 places), so each test takes a fresh one.
            DiagnosticEventQueueProvider.Reset();
            DiagnosticsUploadServiceProvider.Reset();
            // Installed before GetCore, so the core queues its tasks to EventThread.
            InternalEventQueueAccessProvider.Set(new EventThread());
            _core = ChargePointServiceCoreProvider.GetCore();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_old);
            ChargePointSettingsProvider.Reset();
            ChargePointServiceCoreProvider.Reset();
            ChargingProfilesManagerProvider.Reset();
            // Any error while deleting is ignored, so Dispose itself does not throw.
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void ChangeConfigurationSavesChangesAndAnswersRebootWhereRestartIsNeeded()
        {
            Assert.Equal(ConfigurationStatus.Accepted, _core.ChangeConfiguration("LocalPreAuthorize", "true"));
            Assert.True(ChargePointSettingsProvider.ReadSettings().Authorization.LocalPreAuthorize);
            // Setting the same value a second time is still Accepted.
            Assert.Equal(ConfigurationStatus.Accepted, _core.ChangeConfiguration("LocalPreAuthorize", "true"));

            // ConnectionTimeOut is stored as the authorization timeout and answered with
            // RebootRequired.
            Assert.Equal(ConfigurationStatus.RebootRequired, _core.ChangeConfiguration("ConnectionTimeOut", "60"));
            Assert.Equal(TimeSpan.FromSeconds(60), ChargePointSettingsProvider.ReadSettings().Authorization.AuthorizationTimeout);

            Assert.Equal(ConfigurationStatus.Rejected, _core.ChangeConfiguration("NoSuchKey", "1"));
        }

        [Fact]
        public void GetConfigurationMasksSecrets()
        {
            ChargePointSettingsProvider.Settings.CentralSystem.Client.AuthorizationKey = "s3cret-key";
            ChargePointSettingsProvider.Settings.Network.Wifi.Password = "s3cret-wifi";

            // Known keys come back with masked values, and unknown keys are listed in UnknownKeys.
            var one = _core.GetConfiguration(new[] { "AuthorizationKey", "Nope" });
            Assert.DoesNotContain("s3cret", one.Settings.Single().Value);
            Assert.Equal(new[] { "Nope" }, one.UnknownKeys);

            // null asks for every setting, so the Wi-Fi password key appears in the list but with
            // a masked value.
            var all = _core.GetConfiguration(null);
            Assert.Contains(all.Settings, s => s.Key == "Network.Wifi.Password");
            Assert.DoesNotContain(all.Settings, s => s.Value != null && s.Value.Contains("s3cret"));
        }

        private static AuthorizationData Entry(string tag, AuthorizationStatus status) =>
            new AuthorizationData { IdTag = tag, IdTagInfo = new IdTagInfo { Status = status } };

        [Fact]
        public void LocalListFullThenDifferentialSetsTheVersion()
        {
            // While the local list is disabled, SendLocalList answers NotSupported and the version
            // reads -1.
            Assert.Equal(UpdateStatus.NotSupported, _core.SendLocalList(new SendLocalListParams(1, new[] { Entry("A", AuthorizationStatus.Accepted) }, UpdateType.Full)));
            Assert.Equal(-1, _core.GetLocalListVersion());

            Assert.Equal(ConfigurationStatus.Accepted, _core.ChangeConfiguration("LocalAuthListEnabled", "true"));
            // Once enabled, the list reports version 0 before any list has been sent.
            Assert.Equal(0, _core.GetLocalListVersion());
            Assert.Equal(UpdateStatus.Accepted, _core.SendLocalList(new SendLocalListParams(3,
                new[] { Entry("A", AuthorizationStatus.Accepted), Entry("B", AuthorizationStatus.Blocked) }, UpdateType.Full)));
            Assert.Equal(3, _core.GetLocalListVersion());

            Assert.Equal(UpdateStatus.Accepted, _core.SendLocalList(new SendLocalListParams(4, new[] { Entry("C", AuthorizationStatus.Accepted) }, UpdateType.Differential)));
            Assert.Equal(4, _core.GetLocalListVersion());
            // A differential update that repeats version 4 is refused as VersionMismatch.
            Assert.Equal(UpdateStatus.VersionMismatch, _core.SendLocalList(new SendLocalListParams(4, new[] { Entry("A", AuthorizationStatus.Invalid) }, UpdateType.Differential)));
        }

        [Fact]
        public void ReserveNowThenCancelReservation()
        {
            var expiry = DateTime.UtcNow.AddHours(1);
            // The connector id "x" is rejected, while "1" is accepted for reservation 7.
            Assert.Equal(ReservationStatus.Rejected, _core.ReserveNow(new ReserveNowParams("x", expiry, new IdTag("TAG1"), null, 7)));
            Assert.Equal(ReservationStatus.Accepted, _core.ReserveNow(new ReserveNowParams("1", expiry, new IdTag("TAG1"), null, 7)));
            Assert.True(ReservationManagerProvider.GetInstance().AnyReserved(new[] { 1 }));

            Assert.Equal(CancelReservationStatus.Accepted, _core.CancelReservation(new CancelReservationParams(7)));
            Assert.False(ReservationManagerProvider.GetInstance().AnyReserved(new[] { 1 }));
            // The reservation is gone, so cancelling 7 again is Rejected.
            Assert.Equal(CancelReservationStatus.Rejected, _core.CancelReservation(new CancelReservationParams(7)));
        }

        /// <summary>
        /// Builds Absolute TxDefault profiles in amps that started a minute ago with a single
        /// period at the given limit, and a null duration leaves the schedule without an end.
        /// </summary>
        private static ChargingProfile Profile(int id, int stack, decimal limit, TimeSpan? duration = null) => new ChargingProfile
        {
            ChargingProfileId = id,
            StackLevel = stack,
            Purpose = ChargingProfilePurpose.TxDefaultProfile,
            Kind = ChargingProfileKind.Absolute,
            ChargingSchedule = new ChargingSchedule
            {
                StartSchedule = DateTime.UtcNow.AddMinutes(-1),
                Duration = duration,
                ChargingRateUnit = ChargingRateUnitType.A,
                ChargingSchedulePeriod = new List<ChargingSchedulePeriod> { new ChargingSchedulePeriod { StartPeriod = TimeSpan.Zero, Limit = limit } }
            }
        };

        [Fact]
        public void StackedProfilesGiveTheCompositeSchedule()
        {
            Assert.Equal(ChargingProfileStatus.Accepted, _core.SetChargingProfile(new SetChargingProfileParams("1", Profile(1, 0, 16))));
            // Profile 2 at stack 1 holds 10 A for 31 minutes from a minute ago, so it ends about
            // 30 minutes from now.
            Assert.Equal(ChargingProfileStatus.Accepted, _core.SetChargingProfile(new SetChargingProfileParams("1", Profile(2, 1, 10, TimeSpan.FromMinutes(31)))));
            // A profile without a schedule is rejected.
            Assert.Equal(ChargingProfileStatus.Rejected, _core.SetChargingProfile(new SetChargingProfileParams("1", new ChargingProfile { ChargingProfileId = 3 })));
            var boxMax = Profile(4, 0, 6);
            boxMax.Purpose = ChargingProfilePurpose.ChargePointMaxProfile;
            // A ChargePointMaxProfile sent for connector 1 is rejected.
            Assert.Equal(ChargingProfileStatus.Rejected, _core.SetChargingProfile(new SetChargingProfileParams("1", boxMax)));

            var result = _core.GetCompositeSchedule(new GetCompositeScheduleParams(1, TimeSpan.FromHours(1), ChargingRateUnitType.A));
            Assert.Equal(GetCompositeScheduleStatus.Accepted, result.Status);
            var periods = result.ChargingSchedule.ChargingSchedulePeriod;
            // The higher stack wins while it lasts: 10 A first, then 16 A from about 29 to 30
            // minutes on.
            Assert.Equal(10m, periods[0].Limit);
            Assert.Equal(16m, periods.Last().Limit);
            Assert.InRange(periods.Last().StartPeriod, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));

            // Once profile 2 is cleared, only the 16 A profile shapes the schedule.
            Assert.Equal(ClearChargingProfileStatus.Accepted, _core.ClearChargingProfile(new ClearChargingProfileParams(2, null, null, null)));
            Assert.Equal(16m, _core.GetCompositeSchedule(new GetCompositeScheduleParams(1, TimeSpan.FromHours(1), ChargingRateUnitType.A)).ChargingSchedule.ChargingSchedulePeriod[0].Limit);
        }

        [Fact]
        public void TriggerMessageWithoutConnectorIdIsAcceptedWhereNoneIsNeeded()
        {
            // Heartbeat needs no connector: null is accepted, and "x" is rejected.
            Assert.Equal(TriggerMessageStatus.Accepted, _core.TriggerMessage(new TriggerMessageParams(MessageTrigger.Heartbeat, null)));
            Assert.Equal(TriggerMessageStatus.Rejected, _core.TriggerMessage(new TriggerMessageParams(MessageTrigger.Heartbeat, "x")));
        }

        [Fact]
        public async Task GetDiagnosticsUploadsTheZipByHttpPut()
        {
            // Binding to port 0 finds a free port for the HTTP listener.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var http = new System.Net.HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            // The context is requested before GetDiagnostics runs and is awaited below with a 10 s
            // limit.
            var received = http.GetContextAsync();
            Directory.CreateDirectory("log/zenvibex");

            string name = _core.GetDiagnostics(new GetDiagnosticsParams($"http://127.0.0.1:{port}/up", default, default, 1, TimeSpan.Zero));
            Assert.StartsWith("INCH-Operations-", name);
            // WhenAny returns the received task only if the PUT arrived within 10 s.
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
            var ctx = await received;
            Assert.Equal("PUT", ctx.Request.HttpMethod);
            Assert.EndsWith("/up/" + name, ctx.Request.Url.AbsolutePath);
            var body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            // A ZIP archive begins with the bytes "PK".
            Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(body.ToArray(), 0, 2));
            ctx.Response.Close();
        }
        [Fact]
        public void AuthorizationFromTheLocalList()
        {
            var settings = ChargePointSettingsProvider.Settings;
            settings.Authorization.Type = AuthorizationType.CentralSystemOnly;
            settings.CentralSystem.CommunicationEnabled = false;
            settings.Authorization.OcppLocalAuthListEnabled = true;
            // With the central system switched off, the answers below come only from the local
            // list and the offline setting.
            Zenvibex.Charging.ChargePoint.Drivers.DriverProvider.InitialiseFake(settings, false);
            Assert.Equal(UpdateStatus.Accepted, _core.SendLocalList(new SendLocalListParams(1,
                new[] { Entry("A", AuthorizationStatus.Accepted), Entry("B", AuthorizationStatus.Blocked) }, UpdateType.Full)));

            bool Authorize(string tag) => AuthorizationServiceFactory.GetService().Authorize(new AuthorizationEventData(new IdTag(tag), UserIdentificationType.RfidCard));
            Assert.True(Authorize("A"));
            // B is on the list but Blocked.
            Assert.False(Authorize("B"));
            // C is not on the list and is refused until AllowOfflineTxForUnknownId is set.
            Assert.False(Authorize("C"));
            settings.Authorization.AllowOfflineTxForUnknownId = true;
            Assert.True(Authorize("C"));
        }
    }
}
