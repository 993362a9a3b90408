/*
 * Checks the power-management scheduling rules end to end. A solver must split a cluster limit and
 * plan an hourly schedule, and the Scheduler is checked on its instant update, its max-current
 * probe and its planning past the horizon. The ClusterStatusManager must turn connector reports
 * into states, load samples and energy totals. Each test builds its own cluster or manager, so no
 * state passes between tests. Connector gives every connector the same three-phase 6 to 16 A
 * vehicle with a known maximum, and tests change only what they need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;
using Zenvibex.Charging.PowerManagement.Logic;

using ChargingSession = Zenvibex.Charging.Common.PowerManagement.BE.Pmc.ChargingSession;

namespace PowerManagement.Tests
{
    public class SchedulingRulesTests
    {
        /// <summary>
        /// Every connector made here carries the identity name "c" and differs only in its number,
        /// so numbers must be unique within a test.
        /// </summary>
        private static ConnectorStatus Connector(int id, ConnectorState state) => new ConnectorStatus
        {
            ConnectorIdentity = new ConnectorIdentity("c", id), State = state, Phase = PhaseUsed.L123,
            VehicleMinCurrentA = 6, VehicleMaxCurrentA = 16, IsMaxCurrentKnown = true
        };

        /// <summary>
        /// Runs once per solver backend, so all three must give the same answers within the
        /// tolerances below.
        /// </summary>
        [Theory]
        [InlineData(SolverType.LpSolve)]
        [InlineData(SolverType.Glpk)]
        [InlineData(SolverType.CoinOrCbc)]
        public void Solver_SharesClusterLimit_AndScheduleHasObjective(SolverType type)
        {
            // The solver is disposable; using releases it at the end of the test.
            using var solver = new SolverFactory(type).Create();
            // 20 A per phase is less than two vehicles at 16 A (32 A) but more than two at 6 A (12
            // A), so the solver must share the limit rather than give either connector its
            // maximum.
            var limits = new Limits { Cluster = new Phase3(20, 20, 20), MainFuseAvailable = new Phase3(20, 20, 20), MainFuse = new Phase3(20, 20, 20) };
            var connectors = new List<ConnectorStatus> { Connector(1, ConnectorState.Active), Connector(2, ConnectorState.Active) };

            solver.SolveInstantStep(limits, connectors);

            // Each target stays inside the vehicle range of 6 to 16 A, with 1e-6 of slack for
            // solver rounding.
            Assert.All(connectors, c => Assert.InRange(c.Target, 6 - 1e-6, 16 + 1e-6));
            // Together the targets use the whole 20 A, checked to three decimals, e.g. 10 + 10 or
            // 14 + 6.
            Assert.Equal(20, connectors.Sum(c => c.Target), 3);

            // Prices, consumption, production and loads are all zeroed over 24 slots, so only the
            // session shapes the plan.
            var prediction = new Prediction
            {
                Prices = new double[24], Consumptions = new Phase3[24], Productions = new Phase3[24], Loads = new Load[24]
            };
            // Charge 3 * 16 * 3 = 144 is three phases at 16 A for three slots, which fits inside
            // the four-slot stay from 0 to 4.
            var session = new Session { Begin = 0, End = 4, Arrival = 0, Departure = 4, Phase = PhaseUsed.L123, MinCurrent = 6, MaxCurrent = 16, Charge = 3 * 16 * 3 };
            var schedule = solver.SolveSchedule(limits, new List<Session> { session }, prediction, 1);
            Assert.True(schedule.Objective < 0);
            // Three phases times the planned current, summed over all 24 slots, must give back the
            // 144 requested.
            Assert.Equal(3 * 16 * 3, Enumerable.Range(0, 24).Sum(h => 3 * schedule.Currents[0, h]), 3);
        }

        [Fact]
        public void InstantUpdate_LimitsActiveConnectors_AndLeavesIdleOnesAtZero()
        {
            // Default settings, so only the limits set below shape the result.
            var settings = new PowerManagementSettings();
            var cluster = new ClusterStatus(settings) { Max = new Phase3(20, 20, 20), FailSafeMax = new Phase3(20, 20, 20) };
            var now = DateTime.UtcNow;
            // Even with the maximum unknown, the connector ends at 16 A, its VehicleMaxCurrentA.
            var active = Connector(1, ConnectorState.Active);
            active.IsMaxCurrentKnown = false;
            // An Ignored connector whose ExcludeSuspendedAfter time passed a minute before now;
            // the update turns it into NotPlugged.
            var released = Connector(4, ConnectorState.Ignored);
            released.ExcludeSuspendedAfter = now.AddMinutes(-1);
            // Skip(1) below relies on the active connector being first in this list.
            cluster.Connectors.AddRange(new[] { active, Connector(2, ConnectorState.NotPlugged), Connector(3, ConnectorState.Blocked), released });
            using var scheduler = new Scheduler(new SolverFactory(SolverType.CoinOrCbc));

            // The update writes Target on the connector objects in the list, and the asserts read
            // those objects back.
            Assert.True(scheduler.InstantUpdate(cluster, now));

            Assert.Equal(16, active.Target);
            // Not plugged, blocked and released connectors all get 0 A.
            Assert.All(cluster.Connectors.Skip(1), c => Assert.Equal(0, c.Target));
            Assert.Equal(ConnectorState.NotPlugged, released.State);
            // 4 A of the 20 A cluster are spare, so the active connector may probe its maximum.
            var permission = scheduler.MeasureMaxCurrent(cluster, now);
            // The permission names the only active connector and offers the cluster's full 20 A as
            // its probe limit.
            Assert.Equal(active.ConnectorIdentity, permission.ConnectorIdentity);
            Assert.Equal(20, permission.MaxCurrent);
        }

        [Fact]
        public void CreateSchedule_PlansAStayLongerThanTheHorizon()
        {
            var cluster = new ClusterStatus(new PowerManagementSettings()) { Max = new Phase3(20, 20, 20), MainFuseMax = new Phase3(20, 20, 20) };
            // A fixed time at half past the hour keeps the test independent of the clock.
            var now = new DateTime(2026, 3, 4, 10, 30, 0, DateTimeKind.Utc);
            var connector = Connector(1, ConnectorState.Active);
            // The stay began 30 h before now and its planned departure is now, so it is longer
            // than the 24-slot horizon and has no time left before departure.
            connector.Arrival = now.AddHours(-30);
            connector.PlannedDeparture = now;
            // 16 * 3 * 3600 = 172,800, the value of 16 A on three phases held for 3600 s.
            connector.RequiredCharge = 16 * 3 * 3600;
            cluster.Connectors.Add(connector);
            using var scheduler = new Scheduler(new SolverFactory(SolverType.CoinOrCbc));

            scheduler.CreateSchedule(cluster, new History(new TimeSettings()), now, now);

            // There is one entry per slot of the horizon, 24 in all.
            Assert.Equal(24, connector.Schedule.Count);
            // The first slot gets at least the 6 A vehicle minimum, so charging starts at once.
            Assert.True(connector.Schedule[0] >= 6);
        }

        [Fact]
        public void CreateSchedule_VehicleArrivedBeforeBegin_PlansNoChargeAfterDeparture()
        {
            var cluster = new ClusterStatus(new PowerManagementSettings()) { Max = new Phase3(20, 20, 20), MainFuseMax = new Phase3(20, 20, 20) };
            // Now is on the hour, so with hourly slots, slots 0 to 2 lie before departure and slot
            // 3 is the first one after it.
            var now = new DateTime(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc);
            var connector = Connector(1, ConnectorState.Active);
            connector.Arrival = now.AddHours(-6);
            // Arrival six hours ago lies before the plan's begin; departure is three hours ahead.
            connector.PlannedDeparture = now.AddHours(3);
            // More than fits before departure, so a too-long session shows as charge after it.
            connector.RequiredCharge = 16 * 3 * 3600 * 8;
            cluster.Connectors.Add(connector);
            using var scheduler = new Scheduler(new SolverFactory(SolverType.CoinOrCbc));

            scheduler.CreateSchedule(cluster, new History(new TimeSettings()), now, now);

            // No slot from index 3 on, which is after departure, may carry current, even though
            // the requested charge does not fit before departure.
            Assert.All(connector.Schedule.Skip(3), a => Assert.Equal(0, a));
        }

        /// <summary>
        /// This IHistory keeps only the single-phase and three-phase counts of each AddLoad call;
        /// every other member does nothing or returns null.
        /// </summary>
        private class LoadLog : IHistory
        {
            public readonly List<(int n1, int n3)> Loads = new();
            public void AddLoad(DateTime time, int n1Phase, double current1Phase, int n3Phase, double current3Phase) => Loads.Add((n1Phase, n3Phase));
            public void AddConsumptionAndProduction(DateTime time, Phase3 consumedCurrent, Phase3 producedCurrent) { }
            public Phase3[] GetConsumptionPredictions(DateTime beginTime, int nSamples) => null;
            public Load[] GetLoadPredictions(DateTime beginTime, int nSamples) => null;
            public double[] GetPrices(DateTime beginTime, int nSamples) => null;
            public Phase3[] GetProductionPredictions(DateTime beginTime, int nSamples) => null;
            public void SetPrices(IList<double> prices) { }
            public void Save(IHistoryRepository historyRepository) { }
        }

        [Fact]
        public void StatusReport_SetsTheStatesTheSchedulerReads_AndRecordsOneLoadSample()
        {
            var history = new LoadLog();
            // The manager writes its load samples to the LoadLog above.
            var manager = new ClusterStatusManager(new PowerManagementSettings(), history);
            // Builds a report for one connector with a responsive session, started now, drawing up
            // to 16 A on the given phases.
            ConnectorStatusData Data(int id, ConnectorStateEnum status, PhaseUsed phase) => new ConnectorStatusData
            {
                ConnectorId = id, Status = status, ChargingUserPreferences = new ChargingUserPreferences(),
                CurrentSession = new ChargingSession { StartTime = DateTime.UtcNow, PhaseUsedByVehicle = phase, IsVehicleResponsive = true, VehicleMaxCurrentA = 16 }
            };
            // The status is Active but there is no current session; the manager reads this as
            // NotPlugged.
            var unplugged = Data(3, ConnectorStateEnum.Active, PhaseUsed.L1);
            unplugged.CurrentSession = null;

            // Cluster "c" gets one three-phase and one single-phase connector charging, plus the
            // connector without a session.
            manager.UpdateConnectorStatus("c", new[] { Data(1, ConnectorStateEnum.Active, PhaseUsed.L123), Data(2, ConnectorStateEnum.Active, PhaseUsed.L1), unplugged }, false);
            // The same kind of report for a connector on "blocked", with the last flag true; the
            // manager maps it to Blocked.
            manager.UpdateConnectorStatus("blocked", new[] { Data(1, ConnectorStateEnum.Active, PhaseUsed.L123) }, true);

            // Snapshot order follows report order: c/1, c/2, c/3, then blocked/1.
            var states = manager.GetSnapshot().Connectors.Select(c => c.State).ToArray();
            Assert.Equal(new[] { ConnectorState.Active, ConnectorState.Active, ConnectorState.NotPlugged, ConnectorState.Blocked }, states);
            // The first sample counts one single-phase connector (c/2) and one three-phase
            // connector (c/1); c/3, which has no session, is not counted.
            Assert.Equal((1, 1), history.Loads[0]);
            // Each of the two status calls adds one sample.
            Assert.Equal(2, history.Loads.Count);
        }

        [Fact]
        public void StatusReports_CountOnlyTheEnergyAddedSinceTheFirstReading_AndEachNewSessionFromZero()
        {
            var manager = new ClusterStatusManager(new PowerManagementSettings(), new LoadLog());
            // Sends one reading of the given total kWh for connector 1 and returns the connector
            // energy counted since the last GetAndResetConsumption, which also resets that count.
            float Report(float kWh)
            {
                manager.UpdateConnectorStatus("c", new[] { new ConnectorStatusData { ConnectorId = 1, Consumption = new Phase3Total(kWh, 0, 0, kWh) } }, false);
                return manager.GetAndResetConsumption().Connectors.Total;
            }

            // The first reading only sets the starting point, so 3 kWh counts as 0.
            Assert.Equal(0, Report(3));
            // 3.5 - 3 = 0.5.
            Assert.Equal(0.5f, Report(3.5f));
            // Excluding cluster "c" makes the next reading a first reading again, so 4 kWh counts
            // as 0.
            manager.ExcludeConnectors("c");
            Assert.Equal(0, Report(4));
            // 0.25 is below the previous 4 and is taken as a new session counted from zero, so all
            // 0.25 counts.
            Assert.Equal(0.25f, Report(0.25f));
            // 0 is again below 0.25 and is counted from zero, giving 0.
            Assert.Equal(0, Report(0));
        }
    }
}
