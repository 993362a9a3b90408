/*
 * Builds and solves linear models with binary columns for the power manager. Each public solve
 * fills instance lists with objective coefficients, sparse constraint entries, row bounds and
 * binary column indexes. It then calls the subclass's SolveLp, reads the solution and clears the
 * lists, so an instance can be reused but not shared by two solves at once. Every row is a
 * weighted sum of columns capped by its row bound, and negative objective coefficients make the
 * minimizing solve favour larger currents. The instant step splits present capacity among
 * connectors; the schedule plans per-sample currents and then shortens sessions where that does
 * not worsen the objective.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvibex.Charging.PowerManagement.Logic
{
	/// <summary>
	/// A charging session in sample indices from the schedule start. Begin and End (exclusive)
	/// bound the samples in which current may flow, and SolveSchedule shortens End. Arrival and
	/// Departure stay fixed and only select sessions for the load-prediction rows.
	/// </summary>
	internal class Session
	{
		public int Arrival;
		public int Departure;
		public int Begin;
		public int End;
		public PhaseUsed Phase;
		public double MinCurrent;
		public double MaxCurrent;
		public double Charge;
	}

	/// <summary>
	/// Per-phase limits: the schedule uses MainFuse and Cluster, and the instant step uses
	/// MainFuseAvailable and Cluster.
	/// </summary>
	internal class Limits
	{
		public Phase3 MainFuse;
		public Phase3 MainFuseAvailable;
		public Phase3 Cluster;
	}

	internal abstract class Solver : IDisposable
	{
		protected const int TimeoutSeconds = 5;
		private const double Epsilon = 0.1;
		private const double ObjectiveTolerance = 0.0001;
		/// <summary>
		/// Large coefficient. It caps the on/off rows and is the weight that makes switching a
		/// connector on, and delivering charge, dominate the other objective terms.
		/// </summary>
		private const double MaxCurrent = 1000;
		/// <summary>
		/// Penalty per unit of scheduled charge above a session's requirement, added after solving.
		/// </summary>
		private const double ConnectedAward = MaxCurrent;

		protected readonly List<Field> ObjCoefs = new List<Field>();
		protected readonly List<Field> RowBounds = new List<Field>();
		protected readonly List<Field> Fields = new List<Field>();
		protected readonly List<int> BinCols = new List<int>();

		/// <summary>
		/// One more than the largest row or column index used so far, so SolveLp can size the model
		/// from them.
		/// </summary>
		protected int NRows;
		protected int NCols;

		protected abstract Solution SolveLp();

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Each connector h gets three columns: h holds the current covered by its schedule, cCount
		/// + h any extra current, and 2·cCount + h a binary on/off flag. The new target is the sum
		/// of the first two, and LastTarget keeps the previous one.
		/// </summary>
		public void SolveInstantStep(Limits limits, IList<ConnectorStatus> connectors)
		{
			static bool HasPhase(ConnectorStatus cz, int pi) => cz.Phase == PhaseUsed.None || ((int) cz.Phase & (1 << pi)) != 0;

			var cCount = connectors.Count;

			// primary objective: assign the transferable current
			var row = 0;
			if (cCount == 0)
				return;

			for (var h = 0; h < cCount; h++)
			{
				var cz = connectors[h];
				SetObjCoef(h, -cz.Phase.Factor());
			}

			// secondary objective: assign the current to the connectors with prevailing priorities and preferences
			for (var h = 0; h < cCount; h++)
			{
				var cz = connectors[h];
				SetObjCoef(cCount + h, cz.Phase.Factor() * -0.001);
			}

			// setup for room for start/stop variables
			for (var h = 0; h < cCount; h++)
			{
				var cz = connectors[h];

				// include binary (startup/shutdown) indicator
				SetBinary(2 * cCount + h);

				// must not exceed the respective limits
				SetField(row, h, -1);
				SetField(row, cCount + h, -1);
				SetField(row, 2 * cCount + h, cz.VehicleMinCurrentA);
				SetRowBound(row, 0);
				row++;

				SetField(row, h, 1);
				SetField(row, cCount + h, 1);
				SetField(row, 2 * cCount + h , -MaxCurrent);
				SetRowBound(row, 0);
				row++;

				// having startup indicator to negate most of the objective, making it then extremely desirable
				SetObjCoef(2 * cCount + h, - MaxCurrent);
			}

			// main: conditions on connectors
			for (var h = 0; h < cCount; h++)
			{
				var cz = connectors[h];
				// minimal current, if possible
				SetField(row, h, 1);
				// Caps the schedule-covered part at the first planned sample, rounded up. An empty
				// schedule gives 0, leaving only extra current.
				SetRowBound(row, Math.Ceiling(cz.Schedule.FirstOrDefault()));
				row++;

				// connectors requiring attachment: switch on/off lightly with 1st priority
				if (!cz.IsCritical && cz.IsMaxCurrentKnown && cz.Schedule.Count != 0)
				{
					SetField(row, cCount + h, 1);
					SetRowBound(row, 0);
					row++;
				}
			}

			// main: cluster limit per phase
			for (var p = 0; p < 3; p++)
			{
				for (var k = 0; k < cCount; k++)
				{
					if (HasPhase(connectors[k], p))
					{
						SetField(row, k, 1);
						SetField(row, cCount + k, 1);
					}
				}

				// Per phase, the sum over connectors on that phase is capped by the smaller of the
				// cluster limit and the available main fuse current, with a negative available
				// value treated as zero.
				SetRowBound(row, Math.Min(limits.Cluster[p], Math.Max(0, limits.MainFuseAvailable[p])));
				row++;
			}

			// connector limits
			for (var p = 0; p < 3; p++)
			{
				for (var k = 0; k < cCount; k++)
				{
					var cz = connectors[k];
					if (HasPhase(cz, p))
					{
						SetField(row, k, 1);
						SetField(row, cCount + k, 1);
						// One row per connector and phase it uses, each capping the connector at
						// the vehicle's maximum.
						SetRowBound(row, cz.VehicleMaxCurrentA);
						row++;
					}
				}
			}

			var solution = SolveLp();

			for (var i = 0; i < connectors.Count; i++)
			{
				var c = connectors[i];
				c.LastTarget = c.Target;
				c.Target = solution.Columns[i] + solution.Columns[cCount + i];
			}

			// Clears the model so the next solve on this instance starts from empty lists and zero
			// counters.
			ObjCoefs.Clear();
			RowBounds.Clear();
			Fields.Clear();
			BinCols.Clear();
			NRows = 0;
			NCols = 0;
		}

		/// <summary>
		/// First solves with full windows. Then, for each session in turn, it repeatedly tries
		/// removing the last sample of the window while the current planned there is within Epsilon
		/// of MinCurrent. A shorter window is kept when its objective is at most ObjectiveTolerance
		/// above the best so far; otherwise End is restored and the next session is tried.
		/// </summary>
		public Schedule SolveSchedule(Limits limits, IList<Session> sessions, Prediction prediction, double firstIntervalFraction)
		{
			var sCount = sessions.Count;

			// two step optimization
			// 1. assign charging activity and productions as profitable as possible
			// 2. explore and make effective moves minimizing vehicle stay
			var schedule = SolveSubSchedule(limits, sessions, prediction, firstIntervalFraction);
			for (var i = 0; i < sCount; i++)
			{
				var s = sessions[i];

				bool hasImproved;
				do
				{
					Schedule candidate = null;
					if (s.Begin < s.End && Math.Abs(schedule.Currents[i, s.End - 1] - s.MinCurrent) < Epsilon)
					{
						s.End--;
						candidate = SolveSubSchedule(limits, sessions, prediction, firstIntervalFraction);
						s.End++;
					}

					hasImproved = false;
					if (candidate != null && candidate.Objective <= schedule.Objective + ObjectiveTolerance)
					{
						schedule = candidate;
						hasImproved = true;
					}

					// Only an accepted candidate shortens End for good, because End was restored
					// after the trial solve.
					if (schedule == candidate)
						s.End--;
				} while (hasImproved);
			}

			return schedule;
		}

		/// <summary>
		/// Column i·hCount + t is session i's current above MinCurrent at sample t, and (sCount +
		/// i)·hCount + t is the share of it matched to production. Minimum currents are constants
		/// left out of the model, so every limit is reduced by them and they are added back to the
		/// result.
		/// </summary>
		private Schedule SolveSubSchedule(Limits limits, IList<Session> sessions, Prediction prediction, double firstIntervalFraction)
		{
			bool IsActive(Session s, int t) => s.Begin <= t && t < s.End;
			static bool HasPhase(Session s, int pi) => s.Phase == PhaseUsed.None || ((int) s.Phase & (1 << pi)) != 0;

			// region: Objective -----------------------------------------------
			var hCount = prediction.Prices.Length;
			var sCount = sessions.Count;
			var row = 0;

			// primary objective: assign the transferable current
			if (sCount == 0)
				return new Schedule {Objective = 0, Currents = new double[0, hCount]};

			for (var i = 0; i < sCount; i++)
			{
				var s = sessions[i];
				for (var t = 0; t < hCount; t++)
				{
					var dtFraction = t == 0 ? firstIntervalFraction : 1;
					var factor = s.Phase.Factor();
					// Each ampere earns MaxCurrent minus the price, weighted by the phase factor
					// and, for sample 0, by firstIntervalFraction. The ObjectiveTolerance·t term
					// makes an otherwise equal later sample slightly worse, so earlier charging
					// wins ties. Production-matched current earns back its price.
					SetObjCoef(i*hCount + t, dtFraction*factor*(-MaxCurrent + prediction.Prices[t]) + ObjectiveTolerance*t);
					SetObjCoef((sCount + i)*hCount + t, factor*-prediction.Prices[t]);
				}
			}

			// region: Constraints for battery accumulation -----------------------------------------------
			for (var k = 0; k < sCount; k++)
			{
				for (var h = 0; h < hCount; h++)
				{
					// Keeps the production-matched share at or below the session's extra current
					// in the same sample.
					SetField(row, k * hCount + h, -1);
					SetField(row, (sCount + k) * hCount + h, 1);
					SetRowBound(row, 0);
					row++;
				}
			}

			// region: Constraints for limited consumption -----------------------------------------------
			for (var k = 0; k < sCount; k++)
			{
				var s = sessions[k];
				for (var h = 0; h < hCount; h++)
				{
					if (IsActive(s, h))
						continue;
					// Outside Begin..End the extra current is fixed at zero.
					SetField(row, k * hCount + h, 1);
					SetRowBound(row, 0);
					row++;
				}
			}

			// constraint: satisfying the full charge within the interval
			for (var k = 0; k < sCount; k++)
			{
				var s = sessions[k];
				var chargeRow = s.Charge;
				for (var h = 0; h < hCount; h++)
				{
					if (!IsActive(s, h))
						continue;
					var dtFraction = h == 0 ? firstIntervalFraction : 1;
					var factor = s.Phase.Factor();
					SetField(row, k * hCount + h, dtFraction*factor);
					// Example: Charge 30, phase factor 1, MinCurrent 6 and four full active
					// samples. The minimum already delivers 24, so the extra current summed over
					// the window may add at most 6.
					chargeRow -= dtFraction*factor*s.MinCurrent;
				}

				SetRowBound(row, Math.Max(0, chargeRow));
				row++;
			}

			// constraint: cluster limit per phase
			for (var h = 0; h < hCount; h++)
			{
				for (var p = 0; p < 3; p++)
				{
					double clusterRow = limits.Cluster[p];
					for (var k = 0; k < sCount; k++)
					{
						var s = sessions[k];
						if (!IsActive(s, h) || !HasPhase(s, p))
							continue;
						SetField(row, k * hCount + h, 1);
						clusterRow -= s.MinCurrent;
					}

					SetRowBound(row, Math.Max(0, clusterRow));
					row++;
				}
			}

			// constraint: main fuse limit along with predicted consumptions
			for (var h = 0; h < hCount; h++)
			{
				for (var p = 0; p < 3; p++)
				{
					// Main fuse capacity left after predicted consumption, less the minimum
					// currents of active sessions on the phase; both steps stop at zero.
					double mainFuseRow = Math.Max(0, limits.MainFuse[p] - prediction.Consumptions[h][p]);
					for (var k = 0; k < sCount; k++)
					{
						var s = sessions[k];
						if (!IsActive(s, h) || !HasPhase(s, p))
							continue;
						SetField(row, k * hCount + h, 1);
						mainFuseRow -= s.MinCurrent;
					}

					SetRowBound(row, Math.Max(0, mainFuseRow));
					row++;
				}
			}

			// constraint: connector limits
			for (var k = 0; k < sCount; k++)
			{
				var s = sessions[k];
				for (var h = 0; h < hCount; h++)
				{
					if (!IsActive(s, h)) 
						continue;
					SetField(row, k * hCount + h, 1);
					SetRowBound(row, s.MaxCurrent - s.MinCurrent);
					row++;
				}
			}

			// constraint: prediction of productions per phase
			for (var h = 0; h < hCount; h++)
			{
				for (var p = 0; p < 3; p++)
				{
					for (var k = 0; k < sCount; k++)
						if (HasPhase(sessions[k], p))
							SetField(row, (sCount + k) * hCount + h, 1);
					// Matched production on each phase cannot exceed predicted production, with
					// negative predictions taken as zero.
					SetRowBound(row, Math.Max(0, prediction.Productions[h][p]));
					row++;
				}
			}

			// constraint: prediction of default load impact to available vehicle charging
			for (var h = 1; h < hCount; h++)
			{
				// Starts at sample 1 and counts sessions between Arrival and Departure, split into
				// those with a phase (cAct) and those with PhaseUsed.None (cPri). A row is added
				// only when their weighted count falls more than Epsilon short of n1Ph + n3Ph.
				// That row bounds the weighted extra currents by the scaled predicted load less
				// the weighted minimum currents.
				var activeSessions = sessions.Where(s => s.Arrival <= h && h < s.Departure).ToList();
				var cAct = activeSessions.Count(s => s.Phase != PhaseUsed.None);
				var cPri = activeSessions.Count - cAct;
				var n1Ph = prediction.Loads[h].N1Phase;
				var n3Ph = prediction.Loads[h].N3Phase;
				var c1Ph = prediction.Loads[h].C1Phase;
				var c3Ph = prediction.Loads[h].C3Phase;
				var fg = 0d;
				var fc = 0d;
				var fd = 0d;
				if (n1Ph > 0 || n3Ph > 0)
					fg = (c1Ph + c3Ph) / (n1Ph + n3Ph);
				if (n1Ph > 0)
					fc = c1Ph / n1Ph / fg;
				if (n3Ph > 0)
					fd = 3 * (c3Ph / n3Ph) / fg;
				if (fc * cAct + fd * cPri + Epsilon < n1Ph + n3Ph)
				{
					var c3Row = 0d;
					if (n1Ph > 0)
						c3Row += (double) cAct / n1Ph * c1Ph;
					if (n3Ph > 0)
						c3Row += 3 * (double) cPri / n3Ph * c3Ph;
					for (var i = 0; i < sCount; i++)
					{
						var s = sessions[i];
						if (!IsActive(s, h))
							continue;
						var c = s.Phase == PhaseUsed.None ? fd : fc;
						SetField(row, i * hCount + h, c);
						c3Row -= c * s.MinCurrent;
					}

					SetRowBound(row, Math.Max(0, c3Row));
					row++;
				}
			}

			var solution = SolveLp();
			// The objective from SolveLp excludes the minimum currents, so their cost is added
			// here, keeping objectives of different window lengths comparable in SolveSchedule.
			var schedule = new Schedule {Objective = solution.Objective, Currents = new double[sCount, hCount]};
			for (var k = 0; k < sCount; k++)
			{
				var s = sessions[k];
				var phaseFactor = s.Phase.Factor();
				double scheduleCharge = 0;
				for (var h = 0; h < hCount; h++)
				{
					if (!IsActive(s, h))
						continue;
					var cons = phaseFactor*(-MaxCurrent + prediction.Prices[h]) + h*ObjectiveTolerance;
					schedule.Objective += cons*s.MinCurrent;
					// Samples outside the window stay 0 in Currents.
					schedule.Currents[k, h] = s.MinCurrent + solution.Columns[k*hCount + h];
					scheduleCharge += phaseFactor*schedule.Currents[k, h];
				}

				// If the fixed minimum currents alone push the plan above Charge, the excess is
				// penalized at ConnectedAward per unit.
				if (scheduleCharge > s.Charge)
					schedule.Objective += ConnectedAward*(scheduleCharge - s.Charge);
			}

			ObjCoefs.Clear();
			RowBounds.Clear();
			Fields.Clear();
			BinCols.Clear();
			NRows = 0;
			NCols = 0;

			return schedule;
		}

		private void SetObjCoef(int j, double value)
		{
			NCols = Math.Max(NCols, 1 + j);
			ObjCoefs.Add(new Field {ColIndex = j, Value = value});
		}

		private void SetRowBound(int i, double value)
		{
			NRows = Math.Max(NRows, 1 + i);
			RowBounds.Add(new Field {RowIndex = i, Value = value});
		}

		private void SetField(int i, int j, double value)
		{
			NRows = Math.Max(NRows, 1 + i);
			NCols = Math.Max(NCols, 1 + j);
			Fields.Add(new Field {RowIndex = i, ColIndex = j, Value = value});
		}

		private void SetBinary(int j)
		{
			NCols = Math.Max(NCols, 1 + j);
			BinCols.Add(j);
		}

		/// <summary>
		/// Sparse entry: objective coefficients use ColIndex, row bounds use RowIndex, and
		/// constraint entries use both.
		/// </summary>
		protected struct Field
		{
			public int RowIndex;
			public int ColIndex;
			public double Value;
		}

		protected struct Solution
		{
			public double Objective;
			/// <summary>
			/// One value per column index, in the layout of the solve that built the model.
			/// </summary>
			public double[] Columns;
		}

		/// <summary>
		/// Override point for subclasses to release solver resources; disposing is false when
		/// called from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		~Solver()
		{
			Dispose(false);
		}
	}
}
