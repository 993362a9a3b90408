/*
 * Each instance tracks one connector and reports that connector's charging limit by reading the
 * charging profile service's CurrentPeriod. It enqueues a ConnectorMaxOutputInternalEvent with the
 * limit in watts or amps, or with a null current when there is no period or only the built-in
 * max-current profile applies. A one-shot timer drives repeat checks: each check re-arms it to
 * fire shortly after the active period ends, capped at one day. ActiveProfileChanged triggers an
 * urgent check at once. Start sets the running flag and runs a first check, and Stop clears the
 * flag and disarms the timer, both under the same lock as the check.
 */
using System;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;


namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    /// <summary>
    /// This service checks the current power limit of the connctor and updates the limit when the scedule changes.
    /// </summary>
    internal class ChargingScheduleAlertService : IChargingScheduleAlertService
    {
        private readonly ILogger _log;
        private readonly int _connectorId;
        private readonly IChargingProfileService _chargingProfileService;
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly Timer _chargingScheduleTimer;
        /// <summary>
        /// Set while a check holds the lock; a non-urgent caller that sees it set returns instead
        /// of queueing behind the running check.
        /// </summary>
        private bool _isChargingScheduleTimerTickRunning;
        /// <summary>
        /// Serialises the running flag, the timer re-arming and the whole check body among Start,
        /// Stop, timer ticks and event-driven checks.
        /// </summary>
        private readonly object _lockThis = new object();
        /// <summary>
        /// Written only under _lockThis; a check that finds it false reports nothing and leaves the
        /// timer disarmed.
        /// </summary>
        private bool _isServiceRunning;

        public ChargingScheduleAlertService(int connectorId, IChargingProfileService chargingProfileService, IInternalEventQueueAccess internalEventQueue)
        {
            this._log = LoggerFactory.CreateLogger($"ChargingScheduleAlertService conn{connectorId}");

            this._connectorId = connectorId;
            this._chargingProfileService = chargingProfileService;
            this._internalEventQueue = internalEventQueue;

            // Subscribed here rather than in Start; events that arrive before Start reach the
            // check, which aborts because the service is not running yet.
            this._chargingProfileService.ActiveProfileChanged += this.ChargingProfilesManager_ActiveProfileChanged;

            // Created disarmed, with infinite due time and period, and a null state so timer ticks
            // count as non-urgent; only a completed check arms it.
            this._chargingScheduleTimer = new Timer(this.CheckChargingScheduleLimit, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region --- Event handlers ---

        private void ChargingProfilesManager_ActiveProfileChanged(object sender, EdgeEventArgs args)
        {
            this._log.Debug($"Updating charging plan on connector {this._connectorId} due to ActiveProfileChanged event");
            // Urgent, so it skips the in-progress test and waits on the lock; a profile change is
            // reported even when a timer tick is mid-check.
            this.CheckChargingScheduleLimit(true);
        }

        #endregion

        #region --- IChargingScheduleAlertService implementation ---

        /// <summary>
        /// Starts monitoring charging schedule and fires ChargingScheduleCriticalChange if there is a change in power reservation
        /// </summary>
        public void Start()
        {
            this._log.Info("Start called.");
            lock (this._lockThis)
            {
                this._isServiceRunning = true;
            }
            // Non-urgent first check: it reports the current limit and arms the timer for the next
            // boundary.
            this.CheckChargingScheduleLimit(false);
        }

        public void Stop()
        {
            this._log.Info("Stop called.");
            lock (this._lockThis)
            {
                this._isServiceRunning = false;

                // Because Stop takes the lock, a running check finishes first; any timer it
                // re-armed is disarmed here.
                this._chargingScheduleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        #endregion

        /// <summary>
        /// TimerTask to check for charge rate limit changes. If <param name="isUrgentObj"/> is true, begins before inital due time
        /// </summary>
        private void CheckChargingScheduleLimit(object isUrgentObj)
        {
                    // Only the ActiveProfileChanged handler passes a boxed true; Start passes
                    // false and the timer passes null, and both end up false.
                    bool isUrgent = (isUrgentObj as bool?) ?? false;
                    // The flag is read outside the lock; a skipped tick relies on the running
                    // check to re-arm the timer in its finally block.
                    if (!isUrgent && this._isChargingScheduleTimerTickRunning)
                    {
                        return;
                    }
                    if (isUrgent)
                    {
                      this._log.Debug("CheckChargingScheduleLimit URGENT");
                    }
                    lock (this._lockThis)
                    {
                      // A stopped service reports nothing and leaves the timer disarmed.
                      if (!this._isServiceRunning)
                      {
                        this._chargingScheduleTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        this._log.Debug("CheckChargingScheduleLimit has been aborted (service is stopped).");
                        return;
                      }
                      AbsolutePeriod activePeriod = null;
                      try
                      {
                        this._isChargingScheduleTimerTickRunning = true;
                        this._log.Debug("CheckChargingScheduleLimit (connector {0}) started.", this._connectorId);

                        activePeriod = this._chargingProfileService.CurrentPeriod;

                        if (activePeriod == null)
                        {
                            this._log.Debug("Target profile is null");
                        }
                        else
                        {
                            this._log.Debug("Got profile #{0}", activePeriod.Profile.ChargingProfileId);
                        }

                        this._log.Debug("Active schedule period: {0}", JsonHelper.Serialize(activePeriod));

                        // -1 is the id EdgeList gives its built-in max-current profile, so that
                        // period is reported as a null current rather than as its limit.
                        if ((activePeriod == null) || (activePeriod.Profile.ChargingProfileId == -1)) //-1 corespond to MaxChargeProfile entry
                        {
                            this.ReportMaxCurrent(null);
                        }
                        else
                        {
                            // The decimal limit is truncated by the int cast, e.g. 16.7 becomes
                            // 16.
                            decimal maxRate = activePeriod.ProfilePeriod.Limit;
                            if (activePeriod.Profile.ChargingSchedule.ChargingRateUnit == ChargingRateUnitType.W)
                            {
                                this.ReportMaxPower((int)maxRate);
                            }
                            else
                            {
                                this.ReportMaxCurrent((int)maxRate);
                            }

                        }
                        // Returning from try still runs the finally block, so every successful
                        // check re-arms the timer.
                        return;
                      }
                      catch (Exception exc)
                      {
                          // After an error the finally block still re-arms the timer, so periodic
                          // checking continues.
                          this._log.Error(exc);
                      }
                      finally
                      {
                        if (!this._isServiceRunning)
                        {
                          this._chargingScheduleTimer.Change(Timeout.Infinite, Timeout.Infinite);
                          this._log.Debug("CheckChargingScheduleLimit will not run again (service has been stopped).");
                        }
                        else
                        {
                          TimeSpan tts;
                          // With no active period there is no boundary to wait for, so the next
                          // check comes in one day.
                          if (activePeriod == null)
                            tts = TimeSpan.FromDays(1);
                          else
                          {
                            // Waits for the current period to end. Example: End 10:00:00 and now
                            // 09:59:50 give 10 s, plus 3 s, so the next check runs at 10:00:03. A
                            // negative span fires at once, and spans over a day are capped at one
                            // day without the extra 3 s.
                            tts = (activePeriod.End.Subtract(DateTime.UtcNow));
                            if (tts < TimeSpan.Zero)
                            {
                              this._log.Warn("Weird: received negative time interval: " + tts);
                              tts = TimeSpan.Zero;
                            }
                            else if (tts.TotalDays > 1)
                            {
                              this._log.Debug($"Time till next check is too large. Will start timer after 1 day.");
                              tts = TimeSpan.FromDays(1);
                            }
                            else
                            tts = tts.Add(TimeSpan.FromSeconds(3)); // prevents timer start with TimeSpan.Zero when last profile expires.
                          }
                          this._log.Verbose("CheckChargingScheduleLimit will run again after {0}", tts);
                          // The period is infinite, so each check arms exactly one further tick.
                          this._chargingScheduleTimer.Change(tts, Const.InfiniteTimeSpan);
                        }
                        // Cleared only after re-arming; the early stopped-service return never set
                        // it.
                        this._isChargingScheduleTimerTickRunning = false;
                      }
                    }
            
        }

        /// <summary>
        /// Null means no limit from a charging profile; the unit is always amps.
        /// </summary>
        private void ReportMaxCurrent(int? maxCurrent)
        {
            var internalEvent = new ConnectorMaxOutputInternalEvent(this._connectorId, maxCurrent, ChargingRateUnitType.A);
            this._internalEventQueue.Enqueue(internalEvent);
        }


        private void ReportMaxPower(int maxPower)
        {
            var internalEvent = new ConnectorMaxOutputInternalEvent(this._connectorId, maxPower, ChargingRateUnitType.W);
            this._internalEventQueue.Enqueue(internalEvent);
        }
    }
}
