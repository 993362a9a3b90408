/*
 * Runs the charge point data layer against a real database file created in each test's temp
 * folder. SchemaTests checks a new database's version and seed rows, then an upgrade from a
 * database cut back to version 0. RepositoryTests covers charging sessions, user identifications,
 * unsent message trimming, events and operators. Repositories come from static factories that read
 * process-wide settings, so DalTestBase resets the providers around each test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace ChargePointDal.Tests
{
    /// <summary>
    /// Each test runs in its own temp folder as the current directory, so the relative
    /// state/zenvibex and config/zenvibex paths the code uses land there; the test classes share
    /// one collection, as the directory and the providers are process-wide.
    /// </summary>
    public abstract class DalTestBase : IDisposable
    {
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// A GUID in the folder name keeps parallel or leftover runs apart. The constructor creates
        /// the folder and makes it the current directory.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "cpdal-" + Guid.NewGuid().ToString("N"));

        protected DalTestBase()
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            // Both providers are reset after the directory switch. Settings cached by an earlier
            // test, which ran in another folder, are then dropped, and the factories start from
            // the new folder.
            DatabaseSettingsProvider.Reset();
            ChargePointSettingsProvider.Reset();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDir);
            ChargePointSettingsProvider.Reset();
            // A failed delete is swallowed so cleanup cannot fail a test; the folder then simply
            // remains under the temp path.
            try { Directory.Delete(Dir, true); } catch { }
        }

        protected static void Sql(string sql)
        {
            // Runs raw SQL against the database named by the current settings. The upgrade test
            // uses it to reshape a fresh schema.
            new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(), new NullDiagnosticEventReporter()).ExecuteNonQuery(sql);
        }
    }

    [Collection("ChargePointDal")]
    public class SchemaTests : DalTestBase
    {
        [Fact]
        public void NewDatabaseIsVersion11WithSeedsAndNeedsNoUpgrade()
        {
            // Creating the first repository is what makes state/zenvibex/ChargePoint.db appear. A
            // new database must already be at version 11, so UpgradeIfNeeded has nothing to do.
            var version = VersionRepositoryFactory.Create();
            Assert.Equal(11, version.Get());
            Assert.True(File.Exists("state/zenvibex/ChargePoint.db"));

            DatabaseVersionCheckerFactory.Create().UpgradeIfNeeded();
            Assert.Equal(11, version.Get());

            // Seed checks: every EventTypeEnum value has a row, and DoorOpen maps to the OCPP
            // error code NoError. GetUserVehicle(0) is expected to return the seeded vehicle with
            // id 1 and a battery capacity of 100.
            var types = EventTypeRepositoryFactory.Create().ListEventTypes();
            foreach (EventTypeEnum e in Enum.GetValues(typeof(EventTypeEnum)))
                Assert.Contains(types, t => t.Type == e);
            var doorOpen = types.Single(t => t.Type == EventTypeEnum.DoorOpen);
            Assert.Equal("NoError", doorOpen.OcppErrorCode);

            var vehicle = UserVehicleRepositoryFactory.Create().GetUserVehicle(0);
            Assert.Equal(1, vehicle.UserVehicleId);
            Assert.Equal(100f, vehicle.BatteryCapacity);
        }

        [Fact]
        public void UpgradeFromVersion0EndsAt11AndMovesOperatorsToSettings()
        {
            // Reading the version first creates the database, so the SQL below has tables to
            // change.
            Assert.Equal(11, VersionRepositoryFactory.Create().Get());
            // Turn the new database into one of version 0: no version and power tables, none of
            // the columns and event types the upgrades add, the old default vehicle.
            Sql(@"DROP TABLE version; DROP TABLE power;
ALTER TABLE chargingSession DROP COLUMN identificationCode;
ALTER TABLE chargingReservation DROP COLUMN parentIdentificationCode;
ALTER TABLE unsentMessage DROP COLUMN connectorId;
ALTER TABLE unsentMessage DROP COLUMN hasErrorCode;
DELETE FROM eventType WHERE eventTypeId >= 155;
UPDATE eventType SET sendToBackend = 0 WHERE eventTypeId = " + (int)EventTypeEnum.FirmwareDownloadFailed + @";
UPDATE userVehicle SET maximumRange = 0, batteryCapacity = 0;
INSERT INTO operator (email, encodedPassword, operatorRoleId, insertedTime) VALUES ('old@x', 'hash', 1, datetime());");
            // With the version table gone, the checker must treat the file as version 0 and run
            // every upgrade up to 11.
            Assert.False(VersionRepositoryFactory.Create().TableExists());

            DatabaseVersionCheckerFactory.Create().UpgradeIfNeeded();

            // Each change is expected to be undone: event type 170 is back, and
            // FirmwareDownloadFailed is sent to the backend again. The default vehicle has a range
            // of 580 and a capacity of 100 again. Saving with ConnectorId and HasErrorCode works,
            // so those columns exist. The operator row now sits in the settings file.
            Assert.Equal(11, VersionRepositoryFactory.Create().Get());
            var types = EventTypeRepositoryFactory.Create().ListEventTypes();
            Assert.Contains(types, t => (int)t.Type == 170);
            Assert.True(types.Single(t => t.Type == EventTypeEnum.FirmwareDownloadFailed).SendToBackend);
            var vehicle = UserVehicleRepositoryFactory.Create().GetUserVehicle(0);
            Assert.Equal(580, vehicle.MaximumRange);
            Assert.Equal(100f, vehicle.BatteryCapacity);
            Assert.True(UnsentMessageRepositoryFactory.Create().Save(new SerializedCentralSystemCall { ConnectorId = 1, HasErrorCode = true }) > 0);
            Assert.Single(ChargePointSettingsProvider.ReadSettings().Operators, o => o.Email == "old@x");
        }
    }

    [Collection("ChargePointDal")]
    public class RepositoryTests : DalTestBase
    {
        /// <summary>
        /// An unfinished charging session that starts at the given time, with departure 8 h later
        /// and a start meter of 1000.
        /// </summary>
        private static ChargingSession Session(int connectorId, DateTime started) => new ChargingSession
        {
            ConnectorId = connectorId,
            VehicleConnectedTime = started,
            ChargingStartedTime = started,
            ChargingSessionStatus = ChargingSessionStatus.Charging,
            ProposedDepartureTime = started.AddHours(8),
            MeterValueStart = 1000
        };

        [Fact]
        public void ChargingSessionSaveFinishAndListPagedAndOrdered()
        {
            var repo = ChargingSessionRepositoryFactory.Create();
            var t0 = new DateTime(2026, 1, 1, 8, 0, 0);
            // The three sessions are: first on connector 1 at t0, one on connector 2 at t0+1h, and
            // last on connector 1 at t0+2h.
            long first = repo.SaveChargingSession(Session(1, t0));
            repo.SaveChargingSession(Session(2, t0.AddHours(1)));
            long last = repo.SaveChargingSession(Session(1, t0.AddHours(2)));

            // A duration of 4530.7 s is expected back as 4530 s, whole seconds. Finishing an
            // unknown id such as 999 returns false rather than throwing.
            Assert.True(repo.FinishChargingSession(first, t0.AddMinutes(90), TimeSpan.FromSeconds(4530.7), 12000, 11f, 7.4f,
                ChargingSessionStatus.Finished, ChargingSessionStopReason.LocalStopUserLogout));
            Assert.False(repo.FinishChargingSession(999, t0, TimeSpan.Zero, 0, 0, 0, ChargingSessionStatus.Finished, ChargingSessionStopReason.LocalStopUserLogout));

            var finished = repo.GetChargingSession(first);
            Assert.Equal(TimeSpan.FromSeconds(4530), finished.ChargingDuration);
            Assert.Equal(12000UL, finished.MeterValueEnd);
            Assert.Equal(ChargingSessionStopReason.LocalStopUserLogout, finished.ChargingSessionStopReason);
            Assert.Equal(t0.AddHours(8), finished.ProposedDepartureTime);
            // Both the t0+1h and t0+2h sessions are unfinished; the test expects the later one,
            // last.
            Assert.Equal(last, repo.GetLastUnfinishedChargingSession().ChargingSessionId);

            Assert.Equal(2, repo.CountChargingSessions(connectorId: 1));
            // Two sessions start within t0+1h to t0+2h, but only one is counted, so the filter
            // does not include both ends of the range.
            Assert.Equal(1, repo.CountChargingSessions(chargingStartedTimeFrom: t0.AddHours(1), chargingStartedTimeTo: t0.AddHours(2)));
            // Ordered by start descending, the list is last, the t0+1h session, then first. With a
            // page size of 2, page 2 holds just first, so page numbers start at 1.
            var page = repo.ListChargingSessions(orderByColumn: "chargingStartedTime", orderDirection: OrderDirection.Descending, pageNumber: 2, pageSize: 2);
            Assert.Equal(first, Assert.Single(page).ChargingSessionId);
            // A column name that is not an accepted column must be refused with ArgumentException
            // before any SQL runs.
            Assert.Throws<ArgumentException>(() => repo.ListChargingSessions(orderByColumn: "x; DROP TABLE user", orderDirection: OrderDirection.Ascending));

            repo.DeleteOldSessions(1);
            // With the argument 1, DeleteOldSessions is expected to leave only the newest session,
            // last.
            Assert.Equal(last, Assert.Single(repo.ListChargingSessions()).ChargingSessionId);
        }

        [Fact]
        public void UserIdentificationLocalCodesAreUniqueAndListAndCacheAreClearedBySource()
        {
            var repo = UserIdentificationRepositoryFactory.Create();
            UserIdentification Card(string code, UserIdentificationSource source) => new UserIdentification
            {
                IdentificationCode = code,
                UserIdentificationType = UserIdentificationType.RfidCard,
                UserIdentificationSource = source,
                UserIdentificationStatus = UserIdentificationStatus.Active
            };

            // Local codes are unique regardless of case. Saving "abc" after "ABC" returns 0
            // instead of a new id, and renaming DEF to "Abc" makes the update return false.
            long local = repo.SaveLocalUserIdentification(Card("ABC", UserIdentificationSource.ChargerLocal));
            Assert.NotEqual(0, local);
            Assert.Equal(0, repo.SaveLocalUserIdentification(Card("abc", UserIdentificationSource.ChargerLocal)));
            long other = repo.SaveLocalUserIdentification(Card("DEF", UserIdentificationSource.ChargerLocal));
            var renamed = repo.GetUserIdentification(other);
            renamed.IdentificationCode = "Abc";
            Assert.False(repo.UpdateLocalUserIdentification(renamed));
            // The same code under the OcppAuthList and OcppCache sources is saved without checking
            // the result; the two clear calls below are expected to leave neither behind.
            repo.SaveLocalUserIdentification(Card("abc", UserIdentificationSource.OcppAuthList));
            repo.SaveLocalUserIdentification(Card("abc", UserIdentificationSource.OcppCache));

            var session = ChargingSessionRepositoryFactory.Create();
            var s = Session(1, DateTime.UtcNow);
            s.UserIdentificationId = local;
            session.SaveChargingSession(s);
            // Filtering sessions by identification source also loads each session's
            // identification, so the local card's code can be read from the session.
            Assert.Equal("ABC", session.ListChargingSessions(userIdentificationSource: UserIdentificationSource.ChargerLocal).Single().UserIdentification.IdentificationCode);

            repo.ClearUserIdentificationCache();
            repo.DeleteUserIdentificationWhiteList();
            // Only the two ChargerLocal codes remain, and DEF keeps its name because the rename
            // was refused.
            Assert.Equal(new[] { "ABC", "DEF" }, repo.ListUserIdentifications().Select(u => u.IdentificationCode).OrderBy(c => c));

            // The first delete returns true and a repeat returns false. Afterwards "abc" can be
            // saved locally again, because the uniqueness rule covers existing rows only.
            Assert.True(repo.DeleteUserIdentification(local));
            Assert.False(repo.DeleteUserIdentification(local));
            Assert.NotEqual(0, repo.SaveLocalUserIdentification(Card("abc", UserIdentificationSource.ChargerLocal)));
        }

        [Fact]
        public void UnsentMessagesAreTrimmedPerTypeKeepingTheNewest()
        {
            var repo = UnsentMessageRepositoryFactory.Create();
            long Save(CentralSystemCallType type, int seconds, bool error = false) => repo.Save(new SerializedCentralSystemCall
            {
                Type = type, ConnectorId = 1, Timestamp = TimeSpan.FromSeconds(seconds), HasErrorCode = error, SerializedContent = "{}"
            });

            // Seven messages with timestamps 1 to 7 s: starts at 1 and 3, a stop at 2, status
            // notifications at 4 (with an error code), 5 and 6, and meter values at 7.
            long oldStart = Save(CentralSystemCallType.StartTransaction, 1);
            Save(CentralSystemCallType.StopTransaction, 2);
            Save(CentralSystemCallType.StartTransaction, 3);
            Save(CentralSystemCallType.StatusNotification, 4, error: true);
            Save(CentralSystemCallType.StatusNotification, 5);
            Save(CentralSystemCallType.StatusNotification, 6);
            long meterValues = Save(CentralSystemCallType.MeterValues, 7);

            // Expected effect of the three trims. Start and stop messages are counted together,
            // and the newest two, 2 and 3, are kept while 1 goes. Among status notifications
            // without an error code, 6 is kept and 5 goes; the error one at 4 is outside that
            // group. Meter values keep 7. That leaves 2, 3, 4, 6 and 7.
            repo.TrimStartStopTransactions(2);
            repo.TrimStatusNotifications(1, hasErrorCode: false);
            repo.Trim(CentralSystemCallType.MeterValues, 1);

            var left = new System.Collections.Generic.List<SerializedCentralSystemCall>();
            // Peek returns the oldest remaining message without removing it. Each one is removed
            // after it is read, so the list comes out in timestamp order.
            for (var call = repo.Peek(); call != null; call = repo.Peek())
            {
                left.Add(call);
                Assert.True(repo.Remove(call.CallId));
            }
            Assert.Equal(new[] { 2, 3, 4, 6, 7 }, left.Select(c => (int)c.Timestamp.TotalSeconds));
            Assert.True(left.Single(c => c.Timestamp.TotalSeconds == 4).HasErrorCode);
            Assert.DoesNotContain(left, c => c.CallId == oldStart);
            Assert.Equal(meterValues, left.Last().CallId);
        }

        [Fact]
        public void UnsentMessagesTrimKeepsExactlyNumberLeftWhenTimestampsTie()
        {
            var repo = UnsentMessageRepositoryFactory.Create();
            // All four messages share a 5 s timestamp, so a trim cannot choose between them by
            // time. The test still expects exactly the requested number to survive in each group.
            foreach (var type in new[] { CentralSystemCallType.MeterValues, CentralSystemCallType.MeterValues,
                                         CentralSystemCallType.StartTransaction, CentralSystemCallType.StopTransaction })
                repo.Save(new SerializedCentralSystemCall { Type = type, ConnectorId = 1, Timestamp = TimeSpan.FromSeconds(5), SerializedContent = "{}" });

            repo.Trim(CentralSystemCallType.MeterValues, 1);
            repo.TrimStartStopTransactions(1);

            var left = new System.Collections.Generic.List<CentralSystemCallType>();
            // The loop also stops when Remove fails, so a message that cannot be removed cannot
            // make Peek return it forever.
            for (var call = repo.Peek(); call != null && repo.Remove(call.CallId); call = repo.Peek())
                left.Add(call.Type);
            // (left by Trim, left by TrimStartStopTransactions)
            Assert.Equal((1, 1), (left.Count(t => t == CentralSystemCallType.MeterValues), left.Count(t => t != CentralSystemCallType.MeterValues)));
        }

        [Fact]
        public void EventsAreListedWithTheirTypeAndFilteredByCategory()
        {
            var repo = EventRepositoryFactory.Create();
            // Event types come from the cached repository, and each saved event keeps the type
            // object it was given.
            var types = CachedEventTypeRepositoryProvider.Instance;
            var t0 = new DateTime(2026, 2, 1, 10, 0, 0);
            repo.SaveEvent(new Event { Timestamp = t0, ConnectorId = 1, EventType = types.GetEventType(EventTypeEnum.DoorOpen), Description = "door" });
            repo.SaveEvent(new Event { Timestamp = t0.AddMinutes(1), EventType = types.GetEventType(EventTypeEnum.DatabaseError), Description = "db" });

            var door = types.GetEventType(EventTypeEnum.DoorOpen);
            Assert.Equal(1, repo.CountEvents(eventCategory: door.Category, eventType: EventTypeEnum.DoorOpen));
            // Listed by timestamp descending, the db event (t0+1 min) comes before the door event.
            // The door event keeps its type and connector 1; the db event was saved without a
            // connector.
            var listed = repo.ListEvents(orderByColumn: "timestamp", orderDirection: OrderDirection.Descending);
            Assert.Equal(new[] { "db", "door" }, listed.Select(e => e.Description));
            Assert.Equal(EventTypeEnum.DoorOpen, listed[1].EventType.Type);
            Assert.Equal(1, listed[1].ConnectorId);

            repo.DeleteOldEvents(1);
            // With the argument 1, DeleteOldEvents is expected to leave only the newer db event.
            Assert.Equal("db", Assert.Single(repo.ListEvents()).Description);
        }

        [Fact]
        public void OperatorFileRepositoryKeepsOperatorsInTheSettingsFile()
        {
            // Operators live in the settings file, not the database. The password is stored as a
            // SHA-512 Base64 hash. Emails must be unique regardless of case, so "A@X" throws
            // DuplicatedOperatorException. Authorize returns the id for the right password and
            // null otherwise.
            var repo = OperatorRepositoryFactory.Create();
            long id = repo.SaveOperator(new Operator { Email = "a@x", EncodedPassword = Utils.Sha512AndBase64("pw"), OperatorRole = OperatorRole.Administrator });
            Assert.Throws<DuplicatedOperatorException>(() => repo.SaveOperator(new Operator { Email = "A@X" }));
            Assert.Equal(id, repo.Authorize("a@x", "pw"));
            Assert.Null(repo.Authorize("a@x", "wrong"));
            Assert.True(repo.UpdatePassword(id, "new"));

            // Resetting the provider and building a new repository makes it read the file again,
            // which proves the new password was written there.
            ChargePointSettingsProvider.Reset();
            repo = OperatorRepositoryFactory.Create();
            Assert.Equal(id, repo.Authorize("a@x", "new"));
            // GetOperator hands out a copy, so clearing EncodedPassword on it leaves the stored
            // hash intact.
            var copy = repo.GetOperator(id);
            copy.EncodedPassword = null;
            Assert.NotNull(repo.GetOperator(id).EncodedPassword);

            // Deleting records operator 7 as the deleter instead of dropping the entry. Login then
            // fails, ListOperators(true) is empty, and the plain ListOperators still shows the
            // entry with DeletedByOperatorId 7.
            Assert.True(repo.DeleteOperator(id, 7));
            Assert.Null(repo.Authorize("a@x", "new"));
            Assert.Empty(repo.ListOperators(true));
            Assert.Equal(7, repo.ListOperators().Single().DeletedByOperatorId);
        }
    }
}
