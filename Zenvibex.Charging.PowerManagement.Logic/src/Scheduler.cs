/*
 * Turns a cluster snapshot into charging currents in two ways. A fast instant step splits the
 * per-phase current available right now among the plugged connectors. A longer-horizon schedule
 * plans per-sample currents from price, consumption, production and load predictions. Each path
 * uses its own Solver and writes its results back onto the ConnectorStatus objects of the
 * snapshot. The instant step also keeps state across calls: a moratorium counter that holds back
 * newly starting connectors for a few steps after any connector is switched off, and each
 * connector's KeepIgnoredTill time.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvibex.Charging.PowerManagement.Logic
{
	internal class Scheduler : IDisposable
	{
		private static readonly ILogger _log = LoggerFactory.CreateLogger();
		/// <summary>
		/// Minimum time a connector stays excluded after the instant step assigned it zero current.
		/// </summary>
		private static readonly TimeSpan MinSuspendTime = 1.Minutes();
		private const float MeasureCurrentThreshold = 4f;
		/// <summary>
		/// Number of instant steps, counting the one that triggers it, during which connectors that
		/// were at zero are not allowed to start.
		/// </summary>
		private const int ResumeMoratoriumSteps = 4;
		private readonly Solver _instantSolver;
		private readonly Solver _schedulerSolver;
		/// <summary>
		/// Seeded from the clock and used only to shuffle the candidates in MeasureMaxCurrent.
		/// </summary>
		private readonly Random _random = new Random((int) DateTime.UtcNow.Ticks);
		/// <summary>
		/// Steps left in the moratorium. It is set to ResumeMoratoriumSteps when a running
		/// connector drops to zero, and decremented once per instant step while it is nonzero.
		/// </summary>
		private int _resumeMoratorium;

		public Scheduler(SolverFactory solverFactory)
		{
			// Two separate solvers, so an instant solve and a schedule solve never share the model
			// lists a Solver fills between building and solving.
			_instantSolver = solverFactory.Create();
			_schedulerSolver = solverFactory.Create();
		}

		public void Dispose()
		{
			_instantSolver.Dispose();
			_schedulerSolver.Dispose();
		}

		/// <summary>
		/// Returns true when at least one connector took part in the solve; otherwise all targets
		/// were zeroed and nothing else changed. Connector fields are changed in place, so the
		/// caller must pass a snapshot it owns.
		/// </summary>
		public bool InstantUpdate(ClusterStatus cluster, DateTime now)
		{
			bool offline = !cluster.LoadGuard.IsOnline(now);
			var limits = new Limits
			{
				MainFuseAvailable = cluster.GetMainFuseAvailable(now),
				Cluster = cluster.GetClusterMax(now)
			};

			_log.Debug("Instant update input:{0}", cluster.ToString(now));

			var onlineConnectors = new List<ConnectorStatus>();
			foreach (var c in cluster.Connectors)
			{
				// A suspended (Ignored) connector is released back to NotPlugged once its exclusion
				// time has passed, so it leaves the solve this step.
				if (c.State == ConnectorState.Ignored && now >= c.ExcludeSuspendedAfter)
					c.State = ConnectorState.NotPlugged;

				// Excluded connectors get zero target and priority. With the load guard offline,
				// their measured current is subtracted from the available main fuse current. With
				// it online, each participating connector's smoothed current is added back
				// instead, so the solver can reassign what those connectors already draw.
				if (c.State == ConnectorState.NotPlugged || c.State == ConnectorState.Blocked || 
					now < c.KeepIgnoredTill)
				{
					c.Target = 0;
					c.LastTarget = 0;
					c.Priority = 0;
					if (offline)
						limits.MainFuseAvailable -= c.Current;
				}
				else
				{
					onlineConnectors.Add(c);
					if (!offline)
						limits.MainFuseAvailable += c.SmoothCurrent.Value;
				}
			}

			if (onlineConnectors.Count > 0)
			{
				CalculatePriorities(onlineConnectors);

				// Ascending priority, so freshly started connectors (priority 1) come first;
				// solver columns follow this order.
				onlineConnectors.Sort((c1, c2) => c1.Priority - c2.Priority);

				var tsBegin = Utils.Now;
				_instantSolver.SolveInstantStep(limits, onlineConnectors);
				var delta = Utils.Now - tsBegin;
				_log.Verbose("Instant solver finished in {0} ms for {1}/{2} connectors", delta.TotalMilliseconds,
					onlineConnectors.Count, cluster.Connectors.Count);

				// Rounds after solving, so targets are whole amperes whose sum stays close to the
				// solver total.
				RoundConnectorTargets(onlineConnectors);

				foreach (var c in onlineConnectors)
				{
					// A connector left at zero is excluded for at least MinSuspendTime via
					// KeepIgnoredTill. If it was running before (LastTarget nonzero), the
					// moratorium is restarted.
					if (c.Target == 0)
					{
                        c.KeepIgnoredTill = now + MinSuspendTime;
						if (c.LastTarget != 0)
							_resumeMoratorium = ResumeMoratoriumSteps;
					}
				}

				// Example: a stop sets the counter to 4. This step and the next three decrement it
				// to 3, 2, 1 and 0, and in each of them any connector going from zero to nonzero
				// is forced back to zero. A stop during the moratorium restarts it.
				if (_resumeMoratorium != 0)
				{
					_resumeMoratorium--;
					foreach (var c in onlineConnectors)
					{
						if (c.Target != 0 && c.LastTarget == 0)
							c.Target = 0;
					}
				}
			}

			_log.Verbose("Instant update result:{0}", cluster.ToString(now));

			return onlineConnectors.Count > 0;
		}

		/// <summary>
		/// Builds one Session per plugged, non-blocked connector, in samples relative to beginTime.
		/// It then solves the schedule, stores the planned currents in each connector's Schedule
		/// and flags connectors whose plan falls short. Session order equals connector order, so
		/// row i of the result belongs to connectors[i].
		/// </summary>
		public void CreateSchedule(ClusterStatus cluster, IHistory history, DateTime beginTime, DateTime now)
		{
			var sessions = new List<Session>();
			var beginSample = TimeSeq.ToSample(beginTime);

			var online = cluster.LoadGuard.IsOnline(now);
			var limits = new Limits { MainFuse = cluster.GetMainFuseMax(now), Cluster = cluster.GetClusterMax(now) };

			_log.Debug("Scheduler update: LG is {0}, limits: {1}", online ? "up" : "down", JsonHelper.Serialize(limits));

			var connectors = cluster.Connectors.Where(c => c.State != ConnectorState.NotPlugged && 
				c.State != ConnectorState.Blocked).ToList();
			foreach (var c in connectors)
			{
				// Samples from the later of arrival and beginTime to the planned departure,
				// wrapped to a week. A non-positive result becomes one sample, so every session
				// keeps a nonempty window.
				var duration = TimeSeq.DeltaSamples(c.PlannedDeparture - (c.Arrival < beginTime ? beginTime : c.Arrival)) % TimeSeq.SamplesPerWeek;
				if (duration <= 0)
					duration = 1;
				// Start offset from beginSample; adding a week before the modulo keeps the result
				// non-negative.
				var beginSess = (TimeSeq.ToSample(c.Arrival < beginTime ? beginTime : c.Arrival) - beginSample + TimeSeq.SamplesPerWeek) % TimeSeq.SamplesPerWeek;
				// Clamped to the 24 planned samples, the width of the schedule's current table.
				var endSess = Math.Min((beginSess + duration) % TimeSeq.SamplesPerWeek, TimeSeq.FutureSamples);

				sessions.Add(new Session
				{
					Arrival = beginSess,
					Departure = endSess,
					Begin = beginSess,
					End = endSess,
					Phase = c.Phase,
					MinCurrent = c.VehicleMinCurrentA,
					MaxCurrent = c.VehicleMaxCurrentA,
					Charge = c.RequiredCharge/3600
				});
			}

			_log.Debug("Scheduler update input sessions: {0}", JsonHelper.Serialize(sessions));

			var pred = new Prediction
			{
				Prices = history.GetPrices(beginTime, TimeSeq.FutureSamples),
				Consumptions = history.GetConsumptionPredictions(beginTime, TimeSeq.FutureSamples),
				Productions = history.GetProductionPredictions(beginTime, TimeSeq.FutureSamples),
				Loads = history.GetLoadPredictions(beginTime, TimeSeq.FutureSamples)
			};

			_log.Debug("Scheduler update input prices: {0}", JsonHelper.Serialize(pred.Prices));
			_log.Debug("Scheduler update input consumptions: {0}", JsonHelper.Serialize(pred.Consumptions));
			_log.Debug("Scheduler update input productions: {0}", JsonHelper.Serialize(pred.Productions));
			_log.Debug("Scheduler update input loads: {0}", JsonHelper.Serialize(pred.Loads));

			// calculates the fraction of the first interval
			var dt = (TimeSeq.SampleInterval - beginTime.Remainder(TimeSeq.SampleInterval)).TotalSeconds /
			         TimeSeq.SampleInterval.TotalSeconds;

			var tsBegin = Utils.Now;
			// dt weights sample 0 in the solver, because only that part of the first interval
			// remains.
			var schedule = _schedulerSolver.SolveSchedule(limits, sessions, pred, dt);
			var delta = Utils.Now - tsBegin;
			_log.Verbose("Create schedule finished in {0} ms", delta.TotalMilliseconds);

			for (var i = 0; i < connectors.Count; i++)
			{
				var c = connectors[i];
				c.Schedule.Clear();
				double scheduleCharge = 0;
				var phaseFactor = c.Phase.Factor();
				for (var n = 0; n < TimeSeq.FutureSamples; n++)
				{
					scheduleCharge += schedule.Currents[i, n] * phaseFactor * 3600;
					c.Schedule.Add(schedule.Currents[i, n]);
				}

				// Charge is summed per sample as current times phase factor times 3600, the
				// inverse of the /3600 applied to Session.Charge, and compared with
				// RequiredCharge. A shortfall marks the connector critical, which changes how the
				// instant solver treats it.
				c.IsCritical = scheduleCharge < c.RequiredCharge;
			}

			_log.Debug("Scheduler update result: {0}", JsonHelper.Serialize(connectors));
		}

		/// <summary>
		/// Considers active connectors whose maximum current is still unknown, in random order.
		/// Returns a permission for the first one with enough headroom, or null if none qualifies.
		/// </summary>
		public MeasureCurrentPermission MeasureMaxCurrent(ClusterStatus cluster, DateTime now)
		{
			var surplus = cluster.GetClusterSurplus(now);
            foreach (var c in cluster.Connectors.Where(c => c.State == ConnectorState.Active && !c.IsMaxCurrentKnown)
				.OrderBy(_ => _random.Next()))
            {
				// A connector on several phases is limited by the smallest surplus among them;
				// PhaseUsed.None and any other value use the minimum over all three phases.
				var phaseSurplus = c.Phase switch
				{
					PhaseUsed.L1 => surplus.L1,
					PhaseUsed.L2 => surplus.L2,
					PhaseUsed.L3 => surplus.L3,
					PhaseUsed.L12 => Math.Min(surplus.L1, surplus.L2),
					PhaseUsed.L13 => Math.Min(surplus.L1, surplus.L3),
					PhaseUsed.L23 => Math.Min(surplus.L2, surplus.L3),
					_ => surplus.Min()
				};

				// Needs at least 4 A of surplus, and more than the gap to the vehicle's stated
				// maximum. Example: target 10 A, surplus 6 A, vehicle max 14 A. Since 6 ≥ 4 and 6
				// > 4, the permission allows (int)(10 + 6) = 16 A.
				if (phaseSurplus >= MeasureCurrentThreshold && phaseSurplus > c.VehicleMaxCurrentA - c.Target)
				{
					var maxCurrent = (int) (c.Target + phaseSurplus);

					_log.Verbose("Measure max current permission for {0}:\n  Surplus:        {1}\n  Current target: {2}" +
					             "\n  Max current:    {3}", c.ConnectorIdentity, surplus, c.Target, maxCurrent);

					return new MeasureCurrentPermission
					{
						ConnectorIdentity = c.ConnectorIdentity,
						MaxCurrent = maxCurrent
					};
				}
			}

			return null;
		}

		/// <summary>
		/// Rounds targets to tenths, then chooses floor or ceiling per connector so the rounded
		/// total stays within one ampere below the tenth-rounded total. Example: 6.3, 7.4 and 8.5
		/// have fractions summing to 1.2, so exactly one rounds up. 8.5 becomes 9, 7.4 becomes 7
		/// and 6.3 becomes 6, for a total of 22 against 22.2.
		/// </summary>
		private static void RoundConnectorTargets(ICollection<ConnectorStatus> connectors)
		{
			if (connectors.Count == 0) return;

			// round all to the nearest small integral value first
			var adjustable = connectors.ToList();
			adjustable.ForEach(c => c.Target = Math.Round(c.Target*10) / 10);
			// Largest fractional part first, so the connectors closest to the next ampere are the
			// ones rounded up.
			adjustable.Sort((c1, c2) => Math.Sign(c2.Target%1 - c1.Target%1));

			// distribute floor/ceil roundings for minimum average error
			var ceil = (int) adjustable.Sum(c => c.Target%1);
			var i = 0;
			for (; i < ceil; i++)
				adjustable[i].Target = Math.Ceiling(adjustable[i].Target);
			for (; i < adjustable.Count; i++)
				adjustable[i].Target = Math.Floor(adjustable[i].Target);
		}

		/// <summary>
		/// A priority of 0 marks a connector entering the solve, and it becomes 1. If any connector
		/// had priority zero or below, every other connector's priority goes up by one: 0, 1, 3
		/// become 1, 2, 4. Otherwise priorities are left unchanged.
		/// </summary>
		private static void CalculatePriorities(IList<ConnectorStatus> connectors)
		{
			bool hasSuspended = connectors.Any(c => c.Priority <= 0);
			foreach (var c in connectors)
			{
				if (c.Priority == 0)
					c.Priority = 1; // ready for startup, highest freshly started priority
				else if (hasSuspended)
					c.Priority++; // anticipate restarting of all suspended 1 step
			}
		}
	}
}
