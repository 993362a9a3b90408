/*
 * Turns charging profiles into a timeline of period edges, where a Front edge is a period's start
 * and a Back edge its end. The edges are kept in one list sorted by time, with Backs before Fronts
 * at equal times. Insertion runs first: a synthetic max-current profile and the given profiles are
 * expanded into absolute periods over the constructor's window, with recurring profiles repeated
 * daily or weekly. Each edge's StabIndex counts the other periods open at that point, so
 * GetEdgesReversed can also return the Fronts of periods that began before a queried window.
 * GetCompositePeriods replays those edges in order and merges runs with equal limits, giving each
 * run the lower of the max-profile limit and the transaction-profile limit.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    public class EdgeList
    {
        /// <summary>
        /// Synthetic profile with id -1 and stack level -1: one period from the start of the
        /// window, in amps, whose Limit is set by SetMaxCurrent; with no StartSchedule or Duration
        /// it spans the whole window.
        /// </summary>
        private readonly ChargingProfile _maxProfile = new ChargingProfile()
        {
            ChargingProfileId = -1,
            Kind = ChargingProfileKind.Absolute,
            StackLevel = -1,
            Purpose = ChargingProfilePurpose.ChargePointMaxProfile,
            ChargingSchedule = new ChargingSchedule()
            {
                StartSchedule = null,
                ChargingRateUnit = ChargingRateUnitType.A,
                ChargingSchedulePeriod = new List<ChargingSchedulePeriod>
                {
                    new ChargingSchedulePeriod
                    {
                        StartPeriod = TimeSpan.Zero
                    }
                }
            }
        };

        private readonly DateTime _begin;
        private readonly DateTime _end;

        private readonly List<Edge> _edges = new List<Edge>();
        /// <summary>
        /// One slot per purpose and stack level, indexed 1 + purpose*100 + stackLevel; 301 slots
        /// reach index 300 (purpose 2, stack 99), and the max profile's stack level -1 lands on
        /// purpose*100.
        /// </summary>
        private readonly Edge[] _activeEdges = new Edge[301];

        public EdgeList(DateTime begin, DateTime end, decimal maxCurrent, IEnumerable<ChargingProfile> profiles)
        {
            _begin = begin;
            _end = end;

            SetMaxCurrent(maxCurrent);
            Insert(_maxProfile);
            Insert(profiles);
        }

        /// <summary>
        /// Example: max current 32 A over the window and a Tx profile of 16 A from 10:00 to 12:00
        /// yield [begin,10:00) at 32, [10:00,12:00) at 16 and [12:00,end) at 32.
        /// </summary>
        public IEnumerable<AbsolutePeriod> GetCompositePeriods(DateTime begin, DateTime end)
        {
            Edge firstActiveEdge = null;
            DateTime compositePeriodBegin = default(DateTime);

            // GetEdgesReversed yields edges newest first, then the Fronts of periods open before
            // the window; reversing gives chronological order.
            foreach (Edge edge in GetEdgesReversed(begin, end).Reverse())
            {
                ChargingProfile cp = edge.Period.Profile;
                int activeEdgesIndex = 1 + (int)cp.Purpose * 100 + cp.StackLevel;

                // A Front occupies its slot and a Back clears it, so the slots hold the periods
                // open right after this edge.
                _activeEdges[activeEdgesIndex] = (edge.Side == EdgeSide.Front) ? edge : null;

                // LastOrDefault picks the highest slot, meaning the highest purpose and then the
                // highest stack level among matching edges.
                Edge currentEdge =
                    _activeEdges.LastOrDefault(e => e != null && e.Period.Profile.Purpose == ChargingProfilePurpose.ChargePointMaxProfile);
                Edge activeEdge =
                    _activeEdges.LastOrDefault(e => (e != null) && (
                                                        e.Period.Profile.Purpose == ChargingProfilePurpose.TxDefaultProfile ||
                                                        e.Period.Profile.Purpose == ChargingProfilePurpose.TxProfile
                                                    ));

                // With both present the lower limit wins, and on a tie the transaction edge wins;
                // otherwise the one present is used.
                Edge newEdge = ((activeEdge != null) && (currentEdge != null))
                    ? (currentEdge.Period.ProfilePeriod.Limit < activeEdge.Period.ProfilePeriod.Limit ? currentEdge : activeEdge)
                    : activeEdge ?? currentEdge;


                // With no slot active the edge is skipped, so the current run is not ended here.
                if (newEdge == null)
                    continue;

                if (firstActiveEdge == null)
                {
                    firstActiveEdge = newEdge;
                    compositePeriodBegin = newEdge.Time;
                    continue;
                }

                // The same edge or an equal limit continues the current run, so adjacent periods
                // with equal limits are merged into one.
                if((newEdge == firstActiveEdge) || (newEdge.Period.ProfilePeriod.Limit == firstActiveEdge.Period.ProfilePeriod.Limit))
                    continue;


                // A change at the same instant the run began would give a zero-length period, so
                // none is emitted.
                if(compositePeriodBegin != edge.Time)
                {
                    yield return new AbsolutePeriod
                    {
                        Begin = begin < compositePeriodBegin ? compositePeriodBegin : begin,
                        End = edge.Time,
                        Profile = firstActiveEdge.Period.Profile,
                        ProfilePeriod = firstActiveEdge.Period.ProfilePeriod
                    };
                }
                firstActiveEdge = newEdge;
                compositePeriodBegin = edge.Time;
            }

            // The last run has no closing edge and is extended to the query's end.
            if (firstActiveEdge != null)
            {
                yield return new AbsolutePeriod
                {
                    Begin = begin < compositePeriodBegin ? compositePeriodBegin : begin,
                    End = end,
                    Profile = firstActiveEdge.Period.Profile,
                    ProfilePeriod = firstActiveEdge.Period.ProfilePeriod
                };
            }
        }

        private void SetMaxCurrent(decimal value)
        {
            _maxProfile.ChargingSchedule.ChargingSchedulePeriod[0].Limit = value;
        }

        private void Insert(ChargingProfile profile)
        {
            if (profile.Kind != ChargingProfileKind.Recurring) //Absolute or Relative
            {
                InsertPeriods(profile, this._begin, this._end);
            }
            else
            {
                // Non-daily recurrence is treated as weekly; each repetition gets its own window
                // [start, start+diff), and the first start comes from GetFirstValidTime.
                TimeSpan diff = profile.Recurrency == RecurrencyKind.Daily ? TimeSpan.FromDays(1) : TimeSpan.FromDays(7);
                DateTime firstStart = profile.GetFirstValidTime(this._begin);
                for (DateTime start = firstStart; start < this._end; start += diff)
                    InsertPeriods(profile, start, start + diff);
            }
        }

        private void Insert(IEnumerable<ChargingProfile> profiles)
        {
            foreach (ChargingProfile profile in profiles)
                Insert(profile);
        }

        private IEnumerable<Edge> GetEdgesReversed(DateTime begin, DateTime end)
        {
            // FindIndex with Back places the index before every edge at end, so the walk starts at
            // the last edge strictly before end.
            int index = FindIndex(end, EdgeSide.Back) - 1;
            int stabIndex = 0;
            while (index >= 0)
            {
                Edge edge = _edges[index];
                // Number of periods open just before this edge: a Front's own period is not open
                // yet, and a Back's own period is, hence +1.
                stabIndex = (edge.Side == EdgeSide.Front) ? edge.StabIndex : edge.StabIndex + 1;
                yield return edge;
                if (edge.Time <= begin)
                    break;
                index--;
            }
            // Steps past the edge the first loop stopped on, then walks earlier edges to collect
            // the Fronts of the periods still open there.
            index--;
            while (stabIndex != 0 && index >= 0)
            {
                Edge edge = _edges[index];
                // Only Fronts of periods that end after begin count toward the remaining
                // stabIndex.
                if (edge.Side == EdgeSide.Front && edge.Period.End > begin)
                {
                    stabIndex--;
                    yield return edge;
                }
                index--;
            }
        }

        private void InsertPeriods(ChargingProfile profile, DateTime periodBegin, DateTime periodEnd)
        {
            List<AbsolutePeriod> periods = new List<AbsolutePeriod>();

            // A recurring profile is anchored at each repetition's start; other profiles use
            // StartSchedule, or the window's begin when it is absent.
            DateTime defaultBegin = profile.Kind != ChargingProfileKind.Recurring
                    ? profile.ChargingSchedule.StartSchedule ?? periodBegin
                    : periodBegin;

            AbsolutePeriod lastPeriod = null;

            foreach (ChargingSchedulePeriod p in profile.ChargingSchedule.ChargingSchedulePeriod)
            {
                DateTime periodStart = defaultBegin + p.StartPeriod;

                // Periods are in StartPeriod order, so once one starts after ValidTo, all later
                // ones do too.
                if (profile.ValidTo != null && periodStart > profile.ValidTo)
                    break;

                DateTime periodStop = (profile.ChargingSchedule.Duration == null)
                    ? periodEnd
                    : defaultBegin + profile.ChargingSchedule.Duration.Value;

                if (profile.ValidFrom != null && periodStop < profile.ValidFrom)
                    continue;

                // With null ValidFrom or ValidTo the lifted comparison is false, so no clamping
                // happens.
                if (periodStart < profile.ValidFrom) periodStart = profile.ValidFrom.Value;
                if (periodStop > profile.ValidTo) periodStop = profile.ValidTo.Value;

                if (lastPeriod == null)
                {
                    if (periodStart < periodBegin) periodStart = periodBegin;
                }
                else
                {
                    // Each period ends where the next begins. Example: StartPeriods 0 h and 2 h,
                    // start 08:00 and Duration 5 h give [08:00,10:00) and [10:00,13:00).
                    if (periodStart < lastPeriod.Begin) periodStart = lastPeriod.Begin;
                    lastPeriod.End = periodStart;
                }

                lastPeriod = new AbsolutePeriod
                {
                    Begin = periodStart,
                    End = periodStop,
                    Profile = profile,
                    ProfilePeriod = p,
                };
                periods.Add(lastPeriod);
            }

            // Insertion waits until all periods are built, because each End is only settled when
            // the following period is read.
            foreach (AbsolutePeriod period in periods)
            {
                Insert(period);
            }
        }

        private void Insert(AbsolutePeriod period)
        {
            Edge edge1 = new Edge { Side = EdgeSide.Front, Time = period.Begin, StabIndex = 0, Period = period };
            Edge edge2 = new Edge { Side = EdgeSide.Back, Time = period.End, StabIndex = 0, Period = period };
            int index1 = FindIndex(edge1.Time, edge1.Side);
            int index2 = FindIndex(edge2.Time, edge2.Side);

            // The edge that will follow the new one sets its count: a following Front has the same
            // count, and a following Back has one more, since its own period is still open before
            // it.
            if (_edges.Count > index1)
            {
                Edge e = _edges[index1];
                edge1.StabIndex = (e.Side == EdgeSide.Front) ? e.StabIndex : e.StabIndex + 1;
            }
            if (_edges.Count > index2)
            {
                Edge e = _edges[index2];
                edge2.StabIndex = (e.Side == EdgeSide.Front) ? e.StabIndex : e.StabIndex + 1;
            }

            // Edges between the new Front and Back lie inside the new period, so their counts each
            // rise by one.
            for (int i = index1; i < index2; ++i)
            {
                ++_edges[i].StabIndex;
            }

            // The Back goes in first because index1 <= index2; inserting the Front first would
            // shift the Back's index.
            _edges.Insert(index2, edge2);
            _edges.Insert(index1, edge1);
        }

        /// <summary>
        /// Binary search over the sorted edges. At equal times a Back is placed before every edge,
        /// and a Front after the Backs and before the Fronts, so Backs always precede Fronts.
        /// </summary>
        private int FindIndex(DateTime time, EdgeSide type)
        {
            int left = -1;
            int right = this._edges.Count;
            while (right - left > 1)
            {
                int middle = (left + right) / 2;
                Edge edge = this._edges[middle];
                if (edge.Time < time || (edge.Time == time && type < edge.Side))
                    left = middle;
                else
                    right = middle;
            }
            return right;
        }
    }
}
