/*
 * Exercises the power-management repositories against a database file kept under a temp directory
 * and built from an embedded init script. xUnit creates a new instance of this class for each
 * test, so each test gets its own directory, and Dispose deletes it with the database inside.
 * Tariff builds tariffs that differ only in their daily hours. The first test checks that tariffs
 * overlapping in time are refused, the second that measurements are listed by range and summed per
 * location, and the third round-trips sessions, the history arrays and the schema version.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;

namespace PowerManagement.Tests
{
    /// <summary>Save and read back on a temp database built from the embedded init script.</summary>
    public class RepositoryTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("pm-db").FullName;
        private readonly DatabaseSettings _settings;
        private readonly NullDiagnosticEventReporter _reporter = new();

        public RepositoryTests()
        {
            // The trailing 2 is the same value VersionRepository.Get is asserted to return at the
            // end of SessionsHistoryAndVersion_RoundTrip.
            _settings = new DatabaseSettings("Zenvibex.Charging.Common.DAL.Schemas.PowerManagement.sql", Path.Combine(_dir, "state", "PowerManagement.db"), 2);
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Every tariff from this helper shares title, priority, price, a November-to-February date
        /// range across the year end and Monday to Friday, so whether two of them overlap depends
        /// only on their hours.
        /// </summary>
        private static FixedEnergyTariff Tariff(int fromHour, int toHour) => new FixedEnergyTariff
        {
            Title = "night", Priority = 1, ConsumedEnergyPrice = 0.1f, DateFrom = new MonthDay(11, 1), DateTo = new MonthDay(2, 28),
            WeekDayFrom = DayOfWeek.Monday, WeekDayTo = DayOfWeek.Friday,
            DayTimeFrom = TimeSpan.FromHours(fromHour), DayTimeTo = TimeSpan.FromHours(toHour)
        };

        [Fact]
        public void Tariffs_RoundTrip_AndOverlapsAreRefused()
        {
            var repository = new FixedEnergyTariffRepository(_settings, _reporter);

            // The 22-to-6 window wraps past midnight, and a positive id means the row was stored.
            long id = repository.SaveTariff(Tariff(22, 6));
            Assert.True(id > 0);
            // The 5-to-8 window shares the hour 5 to 6 with the night window, and SaveTariff
            // reports the refusal by returning id 0 rather than throwing.
            Assert.Equal(0, repository.SaveTariff(Tariff(5, 8)));
            // The 8-to-18 window touches neither earlier window, so it is stored.
            long dayId = repository.SaveTariff(Tariff(8, 18));
            var day = repository.GetTariff(dayId);
            // Widening to 23 makes it share 22 to 23 with the night window, so UpdateTariff
            // returns false.
            day.DayTimeTo = TimeSpan.FromHours(23);
            Assert.False(repository.UpdateTariff(day));

            // Reading through ListTariffs rather than GetTariff checks that the wrapped hours and
            // the wrapped date range come back unchanged.
            var night = repository.ListTariffs().Single(t => t.FixedEnergyTariffId == id);
            Assert.Equal((TimeSpan.FromHours(22), TimeSpan.FromHours(6)), (night.DayTimeFrom, night.DayTimeTo));
            Assert.Equal((11, 1, 2, 28), (night.DateFrom.Month, night.DateFrom.Day, night.DateTo.Month, night.DateTo.Day));
            Assert.Equal(DayOfWeek.Friday, night.WeekDayTo);
            Assert.True(repository.DeleteTariff(id));
            // The second delete finds no row for the id and returns false.
            Assert.False(repository.DeleteTariff(id));
        }

        [Fact]
        public void Measurements_AreListedByRange_AndSummedPerLocation()
        {
            var energy = new ClusterEnergyConsumptionRepository(_settings, _reporter);
            var power = new ClusterPowerRepository(_settings, _reporter);
            var t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Samples are placed at 0, 15 and 60 minutes, so the last one sits exactly on the end
            // of the range queried below.
            foreach (var (minutes, total) in new[] { (0, 1.5f), (15, 2.5f), (60, 9f) })
            {
                energy.Save(new ClusterEnergyConsumption { Timestamp = t.AddMinutes(minutes), MeasurementLocation = MeasurementLocationType.BuildingConsumption, Value = new Phase3Total(0.5f, 0.5f, 0.5f, total) });
            }
            power.Save(new ClusterPower { Timestamp = t, MeasurementLocation = MeasurementLocationType.ClusterConsumption, Value = new Phase3Total(1, 2, 3, 6) });

            // Only two samples come back for t to t+60, so the 60-minute sample on the upper bound
            // is left out.
            Assert.Equal(2, energy.List(t, t.AddMinutes(60)).Count);
            // The aggregate sums Total over the same two samples, 1.5 + 2.5 = 4, with the 9 at
            // minute 60 excluded as in List.
            Assert.Equal(4f, energy.AggregateTotalConsumption(t, t.AddMinutes(60), MeasurementLocationType.BuildingConsumption).Value.Total);
            // A location with no samples still yields a value, with Total 0.
            Assert.Equal(0f, energy.AggregateTotalConsumption(t, t.AddMinutes(60), MeasurementLocationType.ClusterConsumption).Value.Total);
            var sample = Assert.Single(power.List(t, t.AddMinutes(1)));
            Assert.Equal((MeasurementLocationType.ClusterConsumption, 2f, 6f), (sample.MeasurementLocation, sample.Value.L2, sample.Value.Total));
        }

        [Fact]
        public void SessionsHistoryAndVersion_RoundTrip()
        {
            var sessions = new ClusterChargingSessionRepository(_settings, _reporter);
            var start = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            // PlannedDepartureTime is left unset here and is expected to read back as null.
            long id = sessions.SaveChargingSession(new ClusterChargingSession { IdTag = "tag", StartTime = start, EndTime = start.AddHours(2), ConsumedEnergy = 7.5f });
            var read = sessions.GetClusterChargingSession(id);
            Assert.Equal(("tag", start, start.AddHours(2), (DateTime?)null, 7.5f), (read.IdTag, read.StartTime, read.EndTime, read.PlannedDepartureTime, read.ConsumedEnergy));

            var history = new HistoryRepository(_settings, _reporter);
            // Setting a field on loads[5] without constructing it works only because Load is a
            // value type, and Get fills the arrays it is handed instead of returning new ones.
            var loads = new Load[168];
            loads[5].N3Phase = 2;
            history.Save(new Phase3[168], new Phase3[168], loads);
            var readLoads = new Load[168];
            history.Get(new Phase3[168], new Phase3[168], readLoads);
            Assert.Equal(2, readLoads[5].N3Phase);

            Assert.Equal(2, new VersionRepository(_settings, _reporter).Get());
        }
    }
}
