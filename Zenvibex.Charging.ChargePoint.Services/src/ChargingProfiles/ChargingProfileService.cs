/*
 * Keeps one connector's charging profiles in memory, mirrored to a repository, and turns them into
 * time periods that carry limits. Insert and Remove edit the shared list under one lock, persist
 * it and fire the timer at once. Start and Stop set the session flag and anchor recurring
 * schedules. The timer callback composes the periods for the current UTC day plus a margin, picks
 * the period covering or following now, rearms itself for that period's end or start, and raises
 * ActiveProfileChanged. GetCompositeSchedule composes the same kind of periods for any window, as
 * offsets from its begin.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    /// <summary>
    /// Manager for self-running charging profiles.
    /// 
    /// Charging schedule alert service periodically calls GetCompositeSchedule()
    /// to fetch the current schedule. 
    /// </summary>
    internal class ChargingProfileService : IChargingProfileService
    {
        /// <summary>
        /// Guards _profiles, _isServiceRunning, CurrentPeriod and the rearming of the timer; the
        /// public methods and the timer callback, which runs on a thread-pool thread, all take it.
        /// </summary>
        private readonly object _lockThis = new object();
        private readonly ILogger _log;

        // The default delay to 
        // delay start of timers in order to alert service 
        // has time to deliver events after her to this service.
        private static readonly TimeSpan PeriodDelay = TimeSpan.FromSeconds(1);

        // Length of one charging profile cycle
        private static readonly TimeSpan IntervalLength = TimeSpan.FromDays(1);

        // How far in past and future we look to load
        // currently active profiles
        private static readonly TimeSpan IntervalMargin = TimeSpan.FromHours(1);

        private readonly int _connectorId;
        private readonly IChargingProfilesRepository _repository;
        /// <summary>
        /// Created disabled. Insert, Remove and Start fire it once with due time zero, the callback
        /// rearms it, and Stop disables it.
        /// </summary>
        private readonly Timer _activeProfileTimer;
        private readonly List<ChargingProfile> _profiles = new List<ChargingProfile>();
        private bool _isServiceRunning;

        /// <summary>
        /// The last period handed to ActiveProfileChanged listeners; a new event is raised only
        /// when the selected period differs from it, and Stop leaves it set.
        /// </summary>
        public AbsolutePeriod CurrentPeriod { get; private set; }
        public event EventHandler<EdgeEventArgs> ActiveProfileChanged;

        public ChargingProfileService(int connectorId, IChargingProfilesRepository repository)
        {
            _log = LoggerFactory.CreateLogger($"ChargingProfileService conn{connectorId}");

            _connectorId = connectorId;

            _repository = repository;
            _activeProfileTimer = new Timer(ActiveProfileTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
            // Stored profiles go through Insert, so the same checks apply. The service is not
            // running yet, so stored TxProfiles are refused, recurring ones get a null
            // StartSchedule, and each accepted one rewrites the repository.
            var profiles = repository.GetProfiles();
            foreach (var profile in profiles)
            {
                Insert(profile);
            }
        }

        /// <summary>
        /// Creates new composit charging schedule for specific period <br/>
        /// Warning: periods are taken only from profiles that are already saved to service <br/>
        /// </summary>
        /// <param name="begin"></param> 
        /// <param name="end"></param> 
        /// <param name="unit"></param> 
        /// <returns></returns>
        public ChargingSchedule GetCompositeSchedule(DateTime begin, DateTime end, ChargingRateUnitType unit)
        {
            var schedule = new ChargingSchedule
            {
                StartSchedule = begin,
                Duration = end - begin,
                ChargingRateUnit = unit,
                ChargingSchedulePeriod = new List<ChargingSchedulePeriod>()
            };

            // ComposePeriods is a lazy iterator, so the EdgeList is built and walked inside this
            // lock and reads _profiles as it stands.
            lock (_lockThis)
            {
                foreach (var period in ComposePeriods(begin, end))
                {
                    // StartPeriod is relative to begin: a period starting at 10:00 in a schedule
                    // that begins at 08:00 gets StartPeriod 02:00.
                    schedule.ChargingSchedulePeriod.Add(new ChargingSchedulePeriod
                    {
                        StartPeriod = period.Begin - begin,
                        NumPhases = period.ProfilePeriod.NumPhases,
                        Limit = period.ProfilePeriod.Limit
                    });
                }
            }

            return schedule;
        }

        public bool Insert(ChargingProfile profile)
        {
            // The manager checks the same [0, 99] bound; it is repeated here because the
            // constructor inserts stored profiles without going through the manager.
            if (profile.StackLevel < 0 || profile.StackLevel >= 100)
            {
                _log.Warn("Only stack levels [0, 99] are supported for charging profiles");
                return false;
            }

            // Connector 0 only takes ChargeBoxMaximumProfile. Other connectors take any purpose
            // here, and TxProfile is limited by the session check below.
            if (_connectorId == 0 && profile.Purpose != ChargingProfilePurpose.ChargeBoxMaximumProfile)
            {
                _log.Warn($"Purpose {profile.Purpose} cannot set on connector 0");
                return false;
            }

            lock (_lockThis)
            {
                if (profile.Purpose == ChargingProfilePurpose.TxProfile && !_isServiceRunning)
                {
                    _log.Warn($"Cannot insert charging profile with purpose {profile.Purpose} on connector {_connectorId} outside of session");
                    return false;
                }

                if (profile.Kind == ChargingProfileKind.Recurring)
                {
                    // During a session a recurring profile is anchored at the insert time; outside
                    // one the anchor stays null until Start sets it.
                    profile.ChargingSchedule.StartSchedule = (_isServiceRunning) ? DateTime.UtcNow : (DateTime?)null;
                }

                // A profile replaces the first entry with the same id, or with the same purpose
                // and stack level, and is otherwise appended. Example: a TxProfile with id 7 at
                // level 2 replaces a stored TxProfile with id 3 at level 2.
                int i = _profiles.FindIndex(p => p.ChargingProfileId == profile.ChargingProfileId || p.Purpose == profile.Purpose && p.StackLevel == profile.StackLevel);
                if (i == -1)
                {
                    _profiles.Add(profile);
                }
                else
                {
                    _profiles[i] = profile;
                }

                // The whole list is written back on every accepted change, so after an insert the
                // repository matches memory.
                _repository.SaveProfiles(_profiles);

                // Tick now to compute active profile
                _activeProfileTimer.Change(0, Timeout.Infinite);
            }

            return true;
        }

        public Charging.ChargePoint.Common.ChargePointService.BE.ClearChargingProfileStatus Remove(int? chargingProfileId, ChargingProfilePurpose? purpose, int? stackLevel)
        {
            bool removed = false;
            lock (_lockThis)
            {
                // Null filters match anything: with only purpose TxProfile set, every TxProfile is
                // removed whatever its id or level, and with all three null the list is emptied.
                // ToList snapshots the matches so that removing them does not alter the sequence
                // being enumerated.
                foreach (var profile in _profiles
                    .Where(p => (!chargingProfileId.HasValue || chargingProfileId.Value == p.ChargingProfileId)
                    && (!purpose.HasValue || purpose.Value == p.Purpose)
                    && (!stackLevel.HasValue || stackLevel.Value == p.StackLevel))
                    .ToList())
                {
                    _profiles.Remove(profile);
                    removed = true;
                }

                // When no profile matched, nothing is saved or recomputed and the caller gets
                // Unknown.
                if (removed)
                {
                    _repository.SaveProfiles(_profiles);

                    // Tick now to compute active profile
                    _activeProfileTimer.Change(0, Timeout.Infinite);

                    return Common.ChargePointService.BE.ClearChargingProfileStatus.Accepted;
                }
            }

            return Common.ChargePointService.BE.ClearChargingProfileStatus.Unknown;
        }

        /// <summary>
        /// Starts listening of events
        /// </summary>
        public void Start()
        {
            _log.Info("Start called.");

            // One timestamp anchors every recurring schedule and the StartOfCharging of all
            // profiles, so their periods line up with the session start.
            var startTime = DateTime.UtcNow;

            lock (_lockThis)
            {
                foreach (var profile in _profiles)
                {
                    if (profile.Kind == ChargingProfileKind.Recurring)
                    {
                        profile.ChargingSchedule.StartSchedule = startTime;
                    }

                    profile.ChargingSchedule.StartOfCharging = startTime;
                }

                // The tick fired next has to wait for this lock, so it sees the flag set and
                // computes the first active period.
                _isServiceRunning = true;

                // Tick now to compute active profile
                _activeProfileTimer.Change(0, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            _log.Info("Stop called.");
            lock (_lockThis)
            {
                // The timer is disabled first. A tick already waiting for the lock returns early,
                // because the flag is false by the time it gets in.
                _activeProfileTimer.Change(Timeout.Infinite, Timeout.Infinite);

                foreach (var profile in _profiles)
                {
                    if (profile.Kind == ChargingProfileKind.Recurring)
                    {
                        // Recurring anchors are cleared so the next Start, or an insert during a
                        // session, sets them again.
                        profile.ChargingSchedule.StartSchedule = null;
                    }
                }

                _isServiceRunning = false;
            }
        }

        private void ActiveProfileTimer_Tick(object notUsed)
        {
            var now = DateTime.UtcNow;
            // The args are filled inside the lock, but the event is raised after the lock is
            // released, so handlers run without holding it.
            var change = new EdgeEventArgs();
            lock (_lockThis)
            {
                // Outside a session the timer is not rearmed; the next Start fires it again.
                if (!_isServiceRunning)
                {
                    return;
                }

                // Compose profile of necessary period length
                // Starting one hour before today starts
                var begin = now.Date - IntervalMargin;

                // Ending one hour after today ends
                var end = now.Date + IntervalLength + IntervalMargin;
                var maxCurrent = GetMaxCurrent();
                // With now at 14:30 UTC, the EdgeList covers 23:00 of the previous day through
                // 01:00 of the next day, 26 hours in all.
                var edgeList = new EdgeList(begin, end, maxCurrent, _profiles);
                var absolutePeriods = edgeList.GetCompositePeriods(begin, end).ToList();
                // Picks the period containing now, or the next one when now falls in a gap or
                // before the first period.
                var active = GetOverlappingOrNext(now, absolutePeriods);

                // When nothing is found, or the choice equals CurrentPeriod, the callback returns
                // without rearming the timer.
                if (active == null || active == CurrentPeriod)
                {
                    // Nothing to activate
                    return;
                }

                // Front edge: the period is in force, so its limit is published and the next tick
                // comes one PeriodDelay after it ends. Example: with now at 14:30 and the period
                // ending at 18:00, the next tick is due in 3 h 30 min 1 s.
                if (active.Covers(now))
                {
                    // Repeat at end of active profile
                    _activeProfileTimer.Change(active.End - now + PeriodDelay, Utils.Forever);
                    change.Side = EdgeSide.Front;
                    change.Limit = Option.Some(active.ProfilePeriod.Limit);

                }
                else
                {
                    // Repeat at active profile start
                    _activeProfileTimer.Change(active.Begin - now + PeriodDelay, Utils.Forever);
                    // Back edge: now lies before the chosen period, so no limit is published and
                    // the next tick comes one PeriodDelay after that period begins.
                    change.Side = EdgeSide.Back;
                    change.Limit = Option.None;
                }

                CurrentPeriod = active;

                _log.Info($"Activating period on connector {_connectorId}: {active} {active.ProfilePeriod == CurrentPeriod?.ProfilePeriod}");
            }

            ActiveProfileChanged?.Invoke(this, change);
        }

        /// <summary>
        /// Same composition as the tick, but for any window; it reads _profiles, so it is
        /// enumerated while _lockThis is held.
        /// </summary>
        private IEnumerable<AbsolutePeriod> ComposePeriods(DateTime begin, DateTime end)
        {
            int maxCurrent = GetMaxCurrent();

            var edgeList = new EdgeList(begin, end, maxCurrent, _profiles);
            foreach (var period in edgeList.GetCompositePeriods(begin, end))
            {
                yield return period;
            }
        }

        /// <summary>
        /// Binary search for the last period whose Begin is at or before time, then a choice
        /// between that period, the following one or none.
        /// </summary>
        private static AbsolutePeriod GetOverlappingOrNext(DateTime time, IList<AbsolutePeriod> periods)
        {
            // Absolute periods must be pairwise non-overlapping, ordered by Begin, covering.
            if (periods.Count == 0)
                return null;

            int l = -1; // Inv: l=-1 \/ periods[l].Begin <= time
            int r = periods.Count; // Inv: (l<r <= periods.Count /\ periods[r].Begin > time) \/ r = periods.Count

            // Example with periods [0,2), [2,5), [5,8) and time 3: m=1 has Begin 2 <= 3, so l=1;
            // m=2 has Begin 5 > 3, so r=2. The loop ends at l=1, and periods[1] is returned since
            // 3 < 5.
            while (r - l > 1) // l+1<r
                              // Need l < m < r. Since l+1 < r, it holds that l+1 <= (l+r)/2 < r. So l < (l+r)/2 < r.
            {
                int m = (l + r) / 2;
                if (periods[m].Begin <= time)
                    l = m;
                else // periods[m].Begin > time
                    r = m;
            }

            // l stays -1 only when every period begins after time, so the first period is the next
            // one.
            if (l == -1)
            {
                return periods[0];
            }

            // time lies inside periods[l] unless it is at or past that period's end.
            if (time < periods[l].End)
            {
                return periods[l];
            }

            // time is in a gap after periods[l], and periods[r] is the next period to begin.
            if (r < periods.Count)
            {
                return periods[r];
            }

            // time is at or past the end of the last period.
            return null;
        }

        /// <summary>
        /// Reads the connector's CustomMaxCurrent from the current settings on every call, and
        /// yields 0 when the connector is not found or has no value.
        /// </summary>
        private int GetMaxCurrent()
        {
            var settings = Settings.ChargePointSettingsProvider.Settings;
            var connector = settings.Evses.GetConnectorById(_connectorId);
            return connector?.CustomMaxCurrent ?? default;
        }
    }
}
