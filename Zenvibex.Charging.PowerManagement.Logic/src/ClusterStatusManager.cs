/*
 * Holds the live, lock-guarded status of a charging cluster: the building and cluster current
 * limits, the latest load guard meter sample, and one record per charger connector. Full and short
 * charger reports and load guard samples come in through the update methods. These refresh
 * connector state, smoothed currents, energy deltas and history samples. Calculations run on a
 * clone from GetSnapshot, and SaveInstantResult and SaveScheduleResult copy selected calculated
 * fields back into the matching live records. GetAndResetConsumption drains the accumulated
 * energy. Every read or write of _cluster happens under _statusLock, and most state-changing
 * methods log exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.PowerManagement.Comm;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    public class ClusterStatusManager
    {
        /// <summary>
        /// Length of the window after a connector first reports Suspended during which it counts as
        /// suspended by the cluster (Ignored) rather than by the user.
        /// </summary>
        private static readonly TimeSpan ExcludeSuspendedAfter = new TimeSpan(0, 5, 0);
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// The single live status; it is only touched under _statusLock, and outside code works on
        /// clones from GetSnapshot.
        /// </summary>
        private readonly ClusterStatus _cluster;
        private readonly IHistory _history;
        private readonly object _statusLock = new object();

        public ClusterStatusManager(PowerManagementSettings settings, IHistory history)
        {
            // LoadGuard uses a nested initializer, which sets StaleTimeout on the instance
            // ClusterStatus already holds, so that instance must exist after the ClusterStatus
            // constructor runs. MainFuseMax takes the building limits, while Max and FailSafeMax
            // take the cluster limits.
            _cluster = new ClusterStatus(settings)
                       {
                           MainFuseMax = new Phase3(settings.BuildingPowerSupplyLimits.MaxBuildingCurrentL1,
                                                    settings.BuildingPowerSupplyLimits.MaxBuildingCurrentL2,
                                                    settings.BuildingPowerSupplyLimits.MaxBuildingCurrentL3),
                           Max = new Phase3(settings.BuildingPowerSupplyLimits.MaxClusterCurrentL1,
                                            settings.BuildingPowerSupplyLimits.MaxClusterCurrentL2,
                                            settings.BuildingPowerSupplyLimits.MaxClusterCurrentL3),
                           FailSafeMax = new Phase3(settings.BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL1,
                                                    settings.BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL2,
                                                    settings.BuildingPowerSupplyLimits.MaxClusterCurrentWhenLoadGuardCommFailsL3),
                           LoadGuard =
                           {
                               StaleTimeout = settings.BuildingPowerSupplyLimits.LoadGuard.StaleInterval
                           }
                       };
            _history = history;
        }

        public ClusterStatus GetSnapshot()
        {
            lock (_statusLock)
            {
                // Callers compute on the returned object without holding the lock; results reach
                // the live status only through the Save methods.
                return _cluster.Clone();
            }
        }

        public ClusterConsumption GetAndResetConsumption()
        {
            lock (_statusLock)
            {
                // Net load guard energy since the last drain: consumed minus produced, e.g. 10
                // consumed and 4 produced give 6.
                ClusterConsumption energy =
                    new ClusterConsumption
                    {
                        LoadGuard = _cluster.LoadGuard.ConsumedEnergy - _cluster.LoadGuard.ProducedEnergy
                    };

                // Reset inside the same lock as the read, so energy added by
                // AddLoadGuardConsumption cannot fall between reading and clearing.
                _cluster.LoadGuard.ConsumedEnergy = default;
                _cluster.LoadGuard.ProducedEnergy = default;

                // Each connector's accumulated delta is summed and zeroed, so the next call only
                // returns energy reported after this one.
                foreach (ConnectorStatus conn in _cluster.Connectors)
                {
                    energy.Connectors += conn.DeltaConsumption;
                    conn.DeltaConsumption = default;
                }

                return energy;
            }
        }

        /// <summary>
        /// Each phase given a value overwrites both the normal and the fail-safe cluster limit, so
        /// afterwards the two are equal on that phase; phases without a value and MainFuseMax stay
        /// as they are.
        /// </summary>
        public void SetClusterLimits(Option<float> l1, Option<float> l2, Option<float> l3)
        {
            lock (_statusLock)
            {
                if (l1.HasValue)
                {
                    _cluster.Max.L1 = l1.Value;
                    _cluster.FailSafeMax.L1 = l1.Value;
                }

                if (l2.HasValue)
                {
                    _cluster.Max.L2 = l2.Value;
                    _cluster.FailSafeMax.L2 = l2.Value;
                }

                if (l3.HasValue)
                {
                    _cluster.Max.L3 = l3.Value;
                    _cluster.FailSafeMax.L3 = l3.Value;
                }
            }
        }

        public void UpdateLoadGuard(Phase3N current, Phase3 voltage, Phase3Total activePower, DateTime timestamp)
        {
            try
            {
                // The meter current carries no direction, so its sign is taken from that phase's
                // active power, e.g. 10 A with negative power becomes -10 A (export).
                current.L1 = activePower.L1 < 0
                                 ? -current.L1
                                 : current.L1;
                current.L2 = activePower.L2 < 0
                                 ? -current.L2
                                 : current.L2;
                current.L3 = activePower.L3 < 0
                                 ? -current.L3
                                 : current.L3;

                // The signed current is split into its positive part (import) and the negated
                // negative part (export), e.g. L1 = -8 A gives 0 A consumed and 8 A produced; the
                // history sample is added before the lock is taken.
                Phase3 consumedCurrent = Phase3.Max(Phase3.Zero, new Phase3(current));
                Phase3 producedCurrent = Phase3.Max(Phase3.Zero, -new Phase3(current));
                _history.AddConsumptionAndProduction(timestamp, consumedCurrent, producedCurrent);

                lock (_statusLock)
                {
                    // The signed current is stored; SmoothCurrent is not advanced here but in
                    // UpdateBuckets, and the voltage is only logged.
                    _cluster.LoadGuard.Current = current;
                    _cluster.LoadGuard.ActivePower = activePower;
                    _cluster.LoadGuard.LastUpdate = timestamp;

                    _log.Debug("Load guard input: current: {0}/{1}, voltage: {2}, power: {3} @ {4:HH:mm:ss.fff}",
                               current,
                               _cluster.LoadGuard.SmoothCurrent.Value,
                               voltage,
                               activePower,
                               timestamp
                              );
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while updating cluster status");
            }
        }

        public void AddLoadGuardConsumption(float consumedEnergy, float producedEnergy)
        {
            try
            {
                lock (_statusLock)
                {
                    // Increments accumulate until GetAndResetConsumption reads and clears them.
                    _cluster.LoadGuard.ConsumedEnergy.Total += consumedEnergy;
                    _cluster.LoadGuard.ProducedEnergy.Total += producedEnergy;

                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while updating cluster status");
            }
        }

        /// <summary>
        /// Decides whether the charger with the given identity and model exceeds the cluster size
        /// allowed. A charger that already has unblocked connectors is a reconnect and never counts
        /// as over the limit. With a Pro power manager, only a non-Pro charger joining at least two
        /// non-Pro chargers exceeds it. With a non-Pro one, any charger beyond two distinct
        /// chargers does. Every charger in the list must have an entry in clusterReportingChargers,
        /// or First throws.
        /// </summary>
        public bool ClusterLimitReached(IList<ClusterReportingNode> clusterReportingChargers, string pmModel, string identity, string model)
        {
            List<string> chargers;
            lock (_statusLock)
            {
                // Only the list of distinct, unblocked charger identities is copied under the
                // lock; the counting runs without it.
                chargers = _cluster.Connectors
                                   .Where(c => c.State != ConnectorState.Blocked)
                                   .Select(c => c.ConnectorIdentity.Identity)
                                   .Distinct()
                                   .ToList();
            }

            int nonProCount = 0;
            bool reconnect = false;
            foreach (string chargerIdentity in chargers)
            {
                if (!IsProCharger(clusterReportingChargers.First(n => n.Identity == chargerIdentity).Model))
                {
                    nonProCount++;
                }

                if (identity == chargerIdentity)
                {
                    reconnect = true;
                }
            }

            if (reconnect)
            {
                return false;
            }

            if (IsProCharger(pmModel))
            {
                // E.g. a Pro power manager with two non-Pro chargers present: a third non-Pro
                // charger gives true, a Pro charger gives false.
                if (nonProCount >= 2 && !IsProCharger(model))
                {
                    return true;
                }
            }
            else if (chargers.Count >= 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Consumption is the meter reading since the session start (zero without a session); only
        /// the difference since the last report counts, e.g. 1200 then 1250 gives 50. A lower
        /// reading is a new session (or none), which counts from zero, so the reading itself counts.
        /// </summary>
        private static Phase3Total ConsumptionSince(Phase3Total last, Phase3Total reading)
        {
            // Only the Total fields are compared, but the returned value keeps all of the
            // reading's fields.
            return reading.Total < last.Total ? reading : reading - last;
        }

        private static bool IsProCharger(string model)
        {
            // A missing model counts as Pro.
            if (string.IsNullOrEmpty(model))
            {
                return true;
            }

            // The model is Pro when its second dash-separated part starts with "P", e.g. "A-P1" is
            // Pro, and "A-S1" or "A" is not.
            string[] parts = model.Split('-');
            return parts.Length > 1 && parts[1].StartsWith("P");
        }

        /// <summary>
        /// Applies one charger's full report to each connector in it. Unknown connectors get a new
        /// record, and each connector gets fresh state, demand and limits. The method then adds one
        /// load history sample with the one-phase and three-phase counts and current sums. A null
        /// report is ignored.
        /// </summary>
        public void UpdateConnectorStatus(string identity, ConnectorStatusData[] connectorStatuses, bool isBlocked)
        {
            try
            {
                if (connectorStatuses == null)
                {
                    return;
                }

                // One timestamp for the whole report, so Arrival, LastUpdate and the suspension
                // window of all its connectors agree.
                DateTime updateTime = DateTime.UtcNow;

                int num1Count = 0;
                int num3Count = 0;
                float num3Current = 0;
                float num1Current = 0;

                lock (_statusLock)
                {
                    foreach (ConnectorStatusData chargerConn in connectorStatuses)
                    {
                        ConnectorIdentity connIdentity = new ConnectorIdentity(identity, chargerConn.ConnectorId);
                        ConnectorStatus connStatus = _cluster.Connectors.FirstOrDefault(c => c.ConnectorIdentity == connIdentity);
                        if (connStatus == null)
                        {
                            // A new record starts at the current consumption, so its first
                            // DeltaConsumption below is zero.
                            connStatus = new ConnectorStatus
                                         {
                                             ConnectorIdentity = connIdentity,
                                             Arrival = updateTime,
                                             // The first reading is the baseline, not new consumption.
                                             Consumption = chargerConn.Consumption
                                         };
                            _cluster.Connectors.Add(connStatus);
                        }

                        // new session?
                        if (chargerConn.CurrentSession != null && chargerConn.CurrentSession.StartTime > connStatus.Arrival)
                        {
                            // A session starting after the stored arrival is new; Arrival moves to
                            // now so later reports of the same session do not match again, and the
                            // planning results are cleared until the next calculation and schedule
                            // fill them in.
                            connStatus.Arrival = updateTime;
                            connStatus.ExcludeSuspendedAfter = default;
                            connStatus.KeepIgnoredTill = default;
                            connStatus.Schedule = new List<double>();
                            connStatus.Target = 0;
                            connStatus.LastTarget = 0;
                            // Stays true until SaveScheduleResult copies the scheduler's value.
                            connStatus.IsCritical = true;
                        }

                        // just suspended?
                        if (chargerConn.Status == ConnectorStateEnum.Suspended && connStatus.State != ConnectorState.Ignored
                                                                               && connStatus.State != ConnectorState.NotPlugged)
                        {
                            // The window starts only on the first Suspended report after another
                            // state; an Ignored connector does not restart it on each report, and
                            // a NotPlugged connector is left to count as suspended by the user.
                            connStatus.ExcludeSuspendedAfter = updateTime + ExcludeSuspendedAfter;
                        }

                        connStatus.Current = chargerConn.Current;
                        connStatus.SmoothCurrent.Update(chargerConn.Current);
                        connStatus.Power = chargerConn.Power;
                        // The delta must be taken before Consumption is overwritten on the next
                        // line.
                        connStatus.DeltaConsumption += ConsumptionSince(connStatus.Consumption, chargerConn.Consumption);
                        connStatus.Consumption = chargerConn.Consumption;

                        if (isBlocked)
                        {
                            // Blocked wins over session data, and blocked or unplugged connectors
                            // keep their previous demand and limit fields.
                            connStatus.State = ConnectorState.Blocked;
                        }
                        else if (chargerConn.CurrentSession == null)
                        {
                            connStatus.State = ConnectorState.NotPlugged;
                        }
                        else
                        {
                            // Within the window a suspension counts as cluster-imposed (Ignored);
                            // after it the same status counts as user-stopped, which ends as
                            // NotPlugged.
                            bool suspendedToH = chargerConn.Status == ConnectorStateEnum.Suspended
                                             && updateTime < connStatus.ExcludeSuspendedAfter; // suspended to h after overcurrent
                            bool suspendedToS = chargerConn.Status == ConnectorStateEnum.Suspended
                                             && !suspendedToH; // suspended to s by user action - e.g. stop charging

                            bool isVehicleResponsive = chargerConn.CurrentSession.IsVehicleResponsive;
                            bool isVehicleUsingPhase = chargerConn.CurrentSession.PhaseUsedByVehicle != PhaseUsed.None;
                            // One hour at the vehicle's max current, scaled by the phase factor,
                            // e.g. 16 A × 3600 = 57600 per unit of factor.
                            double vehicleMinC = chargerConn.CurrentSession.PhaseUsedByVehicle.Factor()
                                               * chargerConn.CurrentSession.VehicleMaxCurrentA * 3600f;
                            // Without a planned energy the need is taken as 60 kWh.
                            double dpRequiredC = Utils.Kwh2C(chargerConn.ChargingUserPreferences.PlannedEnergyConsumption ?? 60.0);
                            double consumedC = Utils.Kwh2C(chargerConn.CurrentSession.ConsumedEnergy);
                            // Remaining need is planned minus already consumed, but never below
                            // one hour at max current, even once the plan is met.
                            double requiredC = Math.Max(dpRequiredC - consumedC, vehicleMinC);

                            // >= this time is now
                            connStatus.PlannedDeparture = chargerConn.ChargingUserPreferences.ChargingMode == ChargingMode.Pidr
                                                              ? chargerConn.ChargingUserPreferences.PlannedDepartureTime
                                                              : updateTime;

                            connStatus.RequiredCharge = requiredC;

                            connStatus.IsResponsive = isVehicleResponsive;
                            connStatus.Phase = chargerConn.CurrentSession.PhaseUsedByVehicle;
                            connStatus.ConnectorState = chargerConn.Status;

                            // Active and Preparing map to Active, Suspended inside the window to
                            // Ignored, and anything else, an unresponsive vehicle, no phase in
                            // use, or a user-side suspension to NotPlugged.
                            connStatus.State = isVehicleResponsive && isVehicleUsingPhase
                                             && !suspendedToS
                                                   ? chargerConn.Status switch
                                                     {
                                                         ConnectorStateEnum.Active => ConnectorState.Active,
                                                         ConnectorStateEnum.Preparing => ConnectorState.Active,
                                                         ConnectorStateEnum.Suspended when suspendedToH => ConnectorState.Ignored,
                                                         _ => ConnectorState.NotPlugged
                                                     }
                                                   : ConnectorState.NotPlugged;

                            connStatus.IsMaxCurrentKnown = chargerConn.CurrentSession.IsVehicleMaxCurrentKnown;

                            if (chargerConn.Status != ConnectorStateEnum.Active)
                            {
                                // Only an Active connector keeps its measured current and power,
                                // so a Preparing connector counts as Active with zero load.
                                connStatus.Current = Phase3.Zero;
                                connStatus.Power = Phase3Total.Zero;
                            }

                            if (isVehicleResponsive)
                            {
                                connStatus.VehicleMinCurrentA = chargerConn.CurrentSession.VehicleMinCurrentA;
                                // Rounded up, e.g. 15.2 A becomes 16 A.
                                connStatus.VehicleMaxCurrentA = Math.Ceiling(chargerConn.CurrentSession.VehicleMaxCurrentA);
                            }
                            else
                            {
                                // Without vehicle data, min and max are pinned to the highest
                                // phase current drawn, e.g. 10/9/0 A gives 10 A; a non-Active
                                // connector was zeroed above, so it gets 0.
                                float consumingCurrent = connStatus.Current.Max();
                                connStatus.VehicleMinCurrentA = consumingCurrent;
                                connStatus.VehicleMaxCurrentA = consumingCurrent;
                            }

                            // Counts only connectors with a session that are not blocked, and sums
                            // the reported current, not the value zeroed above.
                            if (isVehicleUsingPhase)
                            {
                                if (chargerConn.CurrentSession.PhaseUsedByVehicle.NumberOfPhases() == NumberOfPhases.One)
                                {
                                    num1Count++;
                                    num1Current += chargerConn.Current.Sum();
                                }
                                else
                                {
                                    num3Count++;
                                    num3Current += chargerConn.Current.Sum();
                                }
                            }

                            connStatus.LocalTarget = chargerConn.CurrentSetpoint;
                        }

                        // Cleared on each full report; SaveInstantResult sets it again after
                        // OnFeedback.
                        connStatus.LastTargetSent = null;
                        connStatus.LastUpdate = updateTime;
                    }

                    // One load sample per report, with the totals over all its connectors.
                    _history.AddLoad(updateTime, num1Count, num1Current, num3Count, num3Current);
                }

                _log.Debug("Connector statuses updated for {0}: {1}", identity, JsonHelper.Serialize(connectorStatuses));
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while updating cluster status");
            }
        }

        /// <summary>
        /// Refreshes measurements of this charger's known connectors only; IDs without a record are
        /// skipped, state is unchanged, and connectors missing from the report still get a new
        /// LastUpdate.
        /// </summary>
        public void UpdateConnectorShortStatus(string identity, ConnectorShortStatusData[] connectorShortStatuses)
        {
            try
            {
                if (connectorShortStatuses == null)
                {
                    return;
                }

                DateTime updateTime = DateTime.UtcNow;

                lock (_statusLock)
                {
                    foreach (ConnectorStatus connStatus in _cluster.Connectors.Where(c => c.ConnectorIdentity.Identity == identity))
                    {
                        ConnectorShortStatusData connShortStatus = connectorShortStatuses.FirstOrDefault(cu => cu.ConnectorId == connStatus.ConnectorIdentity.ConnectorId);
                        connStatus.LastUpdate = updateTime;
                        if (connShortStatus != null)
                        {
                            // Uses the phase and max current kept from the last full report.
                            double vehicleMinC = connStatus.Phase.Factor() * connStatus.VehicleMaxCurrentA * 3600.0;

                            connStatus.Current = connShortStatus.Current;
                            connStatus.Power = connShortStatus.Power;
                            connStatus.SmoothCurrent.Update(connShortStatus.Current);
                            // Demand is only raised here, never lowered, e.g. 30000 stored with a
                            // 57600 floor becomes 57600.
                            connStatus.RequiredCharge = Math.Max(connStatus.RequiredCharge, vehicleMinC);
                            connStatus.DeltaConsumption += ConsumptionSince(connStatus.Consumption, connShortStatus.Consumption);
                            connStatus.Consumption = connShortStatus.Consumption;
                            // The short report's local target replaces the one from the last full
                            // report.
                            connStatus.LocalTarget = connShortStatus.LocalTarget;
                        }
                    }
                }

                _log.Debug("Connector short statuses updated: {0}", JsonHelper.Serialize(connectorShortStatuses));
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while updating cluster short status");
            }
        }

        public void ExcludeConnectors(string identity)
        {
            try
            {
                lock (_statusLock)
                {
                    // All records of this charger go, with any undrained DeltaConsumption; a later
                    // full report recreates them from a fresh baseline.
                    _cluster.Connectors.RemoveAll(c => c.ConnectorIdentity.Identity == identity);
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error excluding connectors");
            }
        }

        /// <summary>
        /// First copies the calculated targets into the matching live connectors, then raises
        /// OnFeedback without the lock, and finally stores the LastTargetSent values found on the
        /// calculated connectors after the handlers ran. Live connectors without a calculated match
        /// are left as they are, and calculated ones without a live record are ignored. A handler
        /// exception skips the LastTargetSent copy but keeps the targets.
        /// </summary>
        public void SaveInstantResult(ClusterStatus calculatedClusterStatus)
        {
            try
            {
                lock (_statusLock)
                {
                    foreach (ConnectorStatus destConn in _cluster.Connectors)
                    {
                        ConnectorStatus sourceConn = calculatedClusterStatus.Connectors.FirstOrDefault(c => c.ConnectorIdentity == destConn.ConnectorIdentity);
                        if (sourceConn != null)
                        {
                            destConn.KeepIgnoredTill = sourceConn.KeepIgnoredTill;
                            destConn.Target = sourceConn.Target;
                            destConn.LastTarget = sourceConn.LastTarget;
                        }
                    }
                }

                try
                {
                    // Handlers get the calculated connectors themselves, not live records, while
                    // _statusLock is not held.
                    OnFeedback?.Invoke(this, new FeedbackArgs {ConnectorStatuses = calculatedClusterStatus.Connectors});

                    lock (_statusLock)
                    {
                        foreach (ConnectorStatus destConn in _cluster.Connectors)
                        {
                            ConnectorStatus sourceConn = calculatedClusterStatus.Connectors.FirstOrDefault(c => c.ConnectorIdentity == destConn.ConnectorIdentity);
                            if (sourceConn != null)
                            {
                                destConn.LastTargetSent = sourceConn.LastTargetSent;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error(e, "Error in OnFeedback handler");
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while saving instant update result to cluster status");
            }
        }

        /// <summary>
        /// Copies the scheduler's schedule and criticality into matching live connectors; others
        /// keep theirs.
        /// </summary>
        public void SaveScheduleResult(ClusterStatus calculatedClusterStatus)
        {
            try
            {
                lock (_statusLock)
                {
                    foreach (ConnectorStatus destConn in _cluster.Connectors)
                    {
                        ConnectorStatus sourceConn = calculatedClusterStatus.Connectors.FirstOrDefault(c => c.ConnectorIdentity == destConn.ConnectorIdentity);
                        if (sourceConn != null)
                        {
                            // The list is assigned by reference, so the live record and the
                            // calculated status share one schedule list.
                            destConn.Schedule = sourceConn.Schedule;
                            destConn.IsCritical = sourceConn.IsCritical;
                        }
                    }

                    _log.Debug("Rerunning instant update due to new schedule");
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while saving scheduler result to cluster status");
            }
        }

        /// <summary>
        /// Raised by SaveInstantResult with the calculated connector statuses.
        /// </summary>
        public event EventHandler<FeedbackArgs> OnFeedback;

        /// <summary>
        /// Raised by TriggerMaxCurrentDetection.
        /// </summary>
        public event EventHandler<MaxCurrentDetectionArgs> OnMaxCurrentDetection;

        public void TriggerMaxCurrentDetection(ConnectorIdentity identity, int maxCurrent)
        {
            try
            {
                // Runs handlers without _statusLock; their exceptions are logged, not passed on.
                OnMaxCurrentDetection?.Invoke(this, new MaxCurrentDetectionArgs {Identity = identity, MaxCurrent = maxCurrent});
            }
            catch (Exception e)
            {
                _log.Error(e, "Error in OnMaxCurrentDetection handler");
            }
        }

        /// <summary>
        /// Payload of OnFeedback.
        /// </summary>
        public class FeedbackArgs : EventArgs
        {
            public IList<ConnectorStatus> ConnectorStatuses;
        }

        /// <summary>
        /// Payload of OnMaxCurrentDetection: the connector and its detected max current.
        /// </summary>
        public class MaxCurrentDetectionArgs : EventArgs
        {
            public ConnectorIdentity Identity;
            public int MaxCurrent;
        }

        /// <summary>
        /// Advances every smoothed current with the latest stored values. This is the only place
        /// the load guard smoothing advances, while connectors also advance on each report.
        /// </summary>
        public void UpdateBuckets()
        {
            lock (_statusLock)
            {
                LoadGuardStatus lgStatus = _cluster.LoadGuard;
                // The Phase3N current is converted to Phase3 before smoothing.
                lgStatus.SmoothCurrent.Update(new Phase3(lgStatus.Current));

                foreach (ConnectorStatus conn in _cluster.Connectors)
                {
                    conn.SmoothCurrent.Update(conn.Current);
                }
            }
        }

        public void UpdateModbusCusterData(IModbusServer modbus)
        {
            // Works on a snapshot, so _statusLock is released before modbus.InputLock is taken and
            // the two are not held together.
            ClusterStatus cStatus = GetSnapshot();

            Phase3 consCurrent = new Phase3();
            Phase3Total consPower = new Phase3Total();

            foreach (ConnectorStatus conn in cStatus.Connectors)
            {
                // Only Active connectors count toward the published consumption.
                if (conn.State == ConnectorState.Active)
                {
                    consCurrent += conn.Current;
                    consPower += conn.Power;
                }
            }

            // Both registers are written under one hold of InputLock so they are set together.
            lock (modbus.InputLock)
            {
                modbus.SetInput(InputRegister.clus_conn_cons_current, consCurrent);
                modbus.SetInput(InputRegister.clus_conn_cons_power, consPower);
            }
        }
    }
}
