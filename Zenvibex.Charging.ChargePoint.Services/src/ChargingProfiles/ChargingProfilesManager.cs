/*
 * Routes charging profile requests for a charge point to per-connector profile services, with
 * connector 0 standing for the whole box. SetChargingProfile validates and normalises a profile,
 * then StoreChargingProfile decides which services receive it. ClearChargingProfile forwards
 * removal filters to one service or to all of them. ChargingStarted and ChargingStopped start or
 * stop a connector's alert service and profile service as a pair, and a stop also drops that
 * connector's TxProfiles. GetCompositeSchedule delegates to the connector's service, except for
 * connector 0, which is answered from settings.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    internal class ChargingProfilesManager : IChargingProfilesManager
    {
        private const int CONNECTOR_0 = 0;

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Keyed by connector id, with 0 for the box. IsValidConnectorId checks settings rather
        /// than these keys, so StoreChargingProfile checks for the key again.
        /// </summary>
        private readonly IDictionary<int, IChargingProfileService> _profileServices;
        /// <summary>
        /// Same keys as _profileServices; each alert service is started and stopped together with
        /// the profile service of its connector.
        /// </summary>
        private readonly IDictionary<int, IChargingScheduleAlertService> _chargingScheduleAlertServices;

        public ChargingProfilesManager(IDictionary<int, IChargingProfileService> chargingProfileServices, IDictionary<int, IChargingScheduleAlertService> chargingScheduleAlertServices)
        {
            _profileServices = chargingProfileServices;
            _chargingScheduleAlertServices = chargingScheduleAlertServices;
        }

        #region SetChargingProfile

        public ChargingProfileStatus SetChargingProfile(int connectorId, ChargingProfile profile)
        {
            // Connector 0 passes without a settings lookup.
            if (!IsValidConnectorId(connectorId))
            {
                _log.Warn("SetChargingProfile: No such connectorId: " + connectorId);
                return ChargingProfileStatus.Rejected;
            }

            // Validation may set ValidFrom and StartOfCharging on the profile even when the
            // profile ends up refused.
            var status = ValidateChargingProfile(profile);
            if (status == ChargingProfileStatus.Accepted)
            {
                // Periods are sorted first and then those with a negative StartPeriod are dropped;
                // periods at -5 min, 0 and 30 min leave 0 and 30 min.
                profile.SortChargingSchedulePeriods();
                var numDeleted = profile.ChargingSchedule.ChargingSchedulePeriod.RemoveAll(p => p.StartPeriod < TimeSpan.Zero);
                if (numDeleted > 0)
                {
                    _log.Warn($"SetChargingProfile: ChargingProfileId {profile.ChargingProfileId} - removed {numDeleted} ChargingSchedulePeriod items due to negative StartPeriod.");
                }

                // A false from storage turns an accepted profile into Rejected.
                if (!StoreChargingProfile(connectorId, profile))
                {
                    status = ChargingProfileStatus.Rejected;
                }
            }

            return status;
        }

        /// <summary>
        /// The checks run in order and each failing one overwrites status, so the last failure
        /// decides: a Local ValidFrom together with an empty period list yields Rejected, not
        /// InvalidSchedule. A stack level outside [0, 99] skips every schedule check.
        /// </summary>
        private ChargingProfileStatus ValidateChargingProfile(ChargingProfile profile)
        {
            var status = ChargingProfileStatus.Accepted;

            if (profile == null)
            {
                _log.Warn("SetChargingProfile: received null ChargingProfile.");
                return ChargingProfileStatus.Rejected;
            }

            var sb = new StringBuilder(1000);

            var errMsg = ValidateDateKind(profile.ValidFrom, "ValidFrom");
            if (errMsg != null)
            {
                sb.AppendLine(errMsg);
                status = ChargingProfileStatus.InvalidSchedule;
            }

            errMsg = ValidateDateKind(profile.ValidTo, "ValidTo");
            if (errMsg != null)
            {
                sb.AppendLine(errMsg);
                status = ChargingProfileStatus.InvalidSchedule;
            }


            if (profile.StackLevel < 0 || profile.StackLevel >= 100)
            {
                sb.AppendFormat("Stack level {0} is not on interval [0, 99]", profile.StackLevel);
                status = ChargingProfileStatus.InvalidSchedule;
            }
            else if (profile.ChargingSchedule == null)
            {
                sb.AppendLine("ChargingSchedule must not be null.");
                status = ChargingProfileStatus.Rejected;
            }
            else
            {
                // ValidFrom defaults to now and StartOfCharging is set to now before the first
                // valid time and the expiration time are computed from them.
                var now = DateTime.UtcNow;

                profile.ValidFrom = profile.ValidFrom ?? now;
                profile.ChargingSchedule.StartOfCharging = now;

                var firstValidTime = profile.GetFirstValidTime(now);
                var expirationTime = profile.GetExpirationTime(now);
                
                // A null expiration time means there is no end, and the check passes.
                if (expirationTime != null && expirationTime < firstValidTime)
                {
                    sb.AppendFormat("SetChargingProfile: expiration time ({0}) is lesser than first valid time ({1})", expirationTime, firstValidTime).AppendLine();
                    status = ChargingProfileStatus.Rejected;
                }

                errMsg = ValidateDateKind(profile.ChargingSchedule.StartSchedule, "ChargingSchedule.StartSchedule");
                if (errMsg != null)
                {
                    sb.AppendLine(errMsg);
                    status = ChargingProfileStatus.InvalidSchedule;
                }

                if (profile.ChargingSchedule.ChargingSchedulePeriod == null || profile.ChargingSchedule.ChargingSchedulePeriod.Count == 0)
                {
                    sb.AppendLine("Received ChargingSchedule with empty list of ChargingSchedulePeriod.");
                    status = ChargingProfileStatus.Rejected;
                }
            }

            if (status != ChargingProfileStatus.Accepted)
            {
                _log.Warn($"SetChargingProfile: Errors while validating ChargingProfile with ChargingProfileId {profile.ChargingProfileId}:\n{sb.ToString()}");
            }

            return status;
        }

        /// <summary>
        /// Only DateTimeKind.Local is refused; Utc and Unspecified pass, and null gives no message.
        /// </summary>
        private static string ValidateDateKind(DateTime? date, string fieldName)
        {
            string msg = null;

            if (date.HasValue && date.Value.Kind == DateTimeKind.Local)
            {
                msg = $"All dates in profiles must be in UTC format. Received profile with {fieldName} kind: {date.Value.Kind}";
            }

            return msg;
        }

        private static bool IsValidConnectorId(int connectorId)
        {
            // Connectors 1 and up must exist in settings; otherwise fail.
            if (connectorId == CONNECTOR_0) return true;

            var settings = Settings.ChargePointSettingsProvider.Settings;
            var evse = settings.Evses.GetEvseByConnectorId(connectorId);
            return evse != null;
        }

        #endregion SetChargingProfile

        public Option<ChargingSchedule> GetCompositeSchedule(int connectorId, DateTime begin, DateTime end, ChargingRateUnitType unit)
        {
            // Connector 0 is answered from settings alone; the box profile service and its stored
            // profiles are not consulted.
            if (connectorId == CONNECTOR_0)
            {
                // Single period limited by the summed maximum current of the first connector of each EVSE.
                var total = Settings.ChargePointSettingsProvider.Settings.Evses.Sum(e => e.Connectors.First().CustomMaxCurrent);
                // Example: EVSEs whose first connectors allow 16 and 32 give one period with limit
                // 48 in Amperes, and 48 × 230 = 11040 for any other unit.
                return new ChargingSchedule
                {
                    StartSchedule = begin,
                    Duration = end - begin,
                    ChargingRateUnit = unit,
                    ChargingSchedulePeriod = new List<ChargingSchedulePeriod>
                    {
                        new ChargingSchedulePeriod
                        {
                            StartPeriod = TimeSpan.Zero,
                            Limit = unit == ChargingRateUnitType.Amperes ? total : total * 230.0M
                        }
                    }
                };
            }

            // Returns the schedule of the first service whose key matches, and Option.None when
            // the connector has no service.
            foreach (var (_, profileService) in _profileServices.Where(s => s.Key == connectorId))
            {
                return profileService.GetCompositeSchedule(begin, end, unit);
            }

            return Option.None;
        }

        private bool StoreChargingProfile(int connectorId, ChargingProfile profile)
        {
            // TxProfile is refused on the box, and ChargeBoxMaximumProfile on any single
            // connector.
            if (connectorId == CONNECTOR_0 && profile.Purpose == ChargingProfilePurpose.TxProfile)
            {
                return false;
            }

            if (connectorId != CONNECTOR_0 && profile.Purpose == ChargingProfilePurpose.ChargeBoxMaximumProfile)
            {
                return false;
            }

            if (connectorId == CONNECTOR_0)
            {
                var allConnectorsSucceeded = false;
                // A box-level profile goes to every connector service except 0, each getting a
                // separate Clone() result, since Insert may set StartSchedule on the profile it
                // receives.
                foreach (var (cId, cProfileService) in _profileServices)
                {
                    // Skip box service
                    if (cId == CONNECTOR_0) continue;

                    // The result is true when at least one connector accepted the profile, and it
                    // stays false when there are no connectors besides 0.
                    allConnectorsSucceeded |= cProfileService.Insert(profile.Clone());
                }

                return allConnectorsSucceeded;
            }
            else
            {
                if (_profileServices.ContainsKey(connectorId))
                {
                    return _profileServices[connectorId].Insert(profile);
                }

                _log.Error($"StoreChargingProfile: Could not find chargingProfileAlertService for connector {connectorId}");
                return false;
            }
        }

        #region ClearChargingProfile

        public ClearChargingProfileStatus ClearChargingProfile(int? connectorId, int? chargingProfileId, ChargingProfilePurpose? purpose, int? stackLevel)
        {
            ClearChargingProfileStatus status;

            // Null filter arguments act as wildcards inside Remove.
            if (connectorId.HasValue)
            {
                _log.Info("ClearChargingProfile on connector " + connectorId.Value);
                if (_profileServices.ContainsKey(connectorId.Value))
                {
                    status = _profileServices[connectorId.Value].Remove(chargingProfileId, purpose, stackLevel);
                }
                else
                {
                    _log.Error($"ClearChargingProfile: Could not find chargingProfileAlertService for connector {connectorId}");
                    status = ClearChargingProfileStatus.Unknown;
                }
            }
            else // Clear on all connectors
            {
                _log.Info("ClearChargingProfile on all connectors");
                // Stays Unknown unless at least one service, the box's included, removed
                // something.
                status = ClearChargingProfileStatus.Unknown;

                foreach (var (_, cps) in _profileServices)
                {
                    if (cps.Remove(chargingProfileId, purpose, stackLevel) == ClearChargingProfileStatus.Accepted)
                    {
                        status = ClearChargingProfileStatus.Accepted;
                    }
                }
            }

            return status;
        }

        #endregion ClearChargingProfile

        /// <summary>
        /// When there is a breakdown applied unexpectedly the CPS might crash and therefore the runtime settings
        /// relevant for ChargingPeriods are not backed up and updating.
        /// Services only run on changes of ChargePointState.
        /// </summary>
        public void ChargingStarted(int connectorId)
        {
            // The alert service is started before the profile service; each has its own try, so a
            // failure in one still lets the other start.
            try
            {
                if (_chargingScheduleAlertServices.TryGetValue(connectorId, out var svc))
                {
                    svc.Start();
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while trying to start charging schedule alert service");
            }

            try
            {
                if (_profileServices.TryGetValue(connectorId, out var svc))
                {
                    svc.Start();
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while trying to start charging profile service");
            }
        }

        public void ChargingStopped(int connectorId)
        {
            try
            {
                if (_chargingScheduleAlertServices.TryGetValue(connectorId, out var svc))
                {
                    svc.Stop();
                }
            }
            catch (Exception e)
            {
                _log.Error(e, $"Error while trying to stop charging schedule alert service for connector {connectorId}");
            }

            try
            {
                if (_profileServices.TryGetValue(connectorId, out var svc))
                {
                    svc.Stop();
                }
            }
            catch (Exception e)
            {
                _log.Error(e, $"Error while trying to stop charging profile service for connector {connectorId}");
            }

            try
            {
                // After each session ended all TxProfile from corresponding connector should be removed.
                ClearChargingProfile(connectorId, null, ChargingProfilePurpose.TxProfile, null);
            }
            catch (Exception e)
            {
                _log.Error(e, $"Cannot remove TxProfile profiles from connector {connectorId} on end of session");
            }
        }

        /// <summary>
        /// Box-level services are started through the same path as a connector's.
        /// </summary>
        public void StartServices()
        {
            ChargingStarted(CONNECTOR_0);
        }

        /// <summary>
        /// Connector 0 is indexed directly, so a missing entry throws KeyNotFoundException, which
        /// is caught and logged like any other failure. Unlike ChargingStopped, this removes no
        /// profiles.
        /// </summary>
        public void StopServices()
        {
            try
            {
                _chargingScheduleAlertServices[CONNECTOR_0].Stop();
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while trying to stop charging schedule alert service");
            }

            try
            {
                _profileServices[CONNECTOR_0].Stop();
            }
            catch (Exception e)
            {
                _log.Error(e, "Error while trying to stop charging profile service");
            }
        }
    }
}
