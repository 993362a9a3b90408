/*
 * Serves the charge point's reporting endpoints: dashboard totals, paged lists of charging
 * sessions, authorizations and events, and per-interval load and power profiles. Every handler
 * reads from repositories built by factories when the instance is created. Some handlers also ask
 * the power management master for building and cluster measurements; an IOException from that call
 * only leaves those values unset. The dashboard consumption handler keeps a static cache shared by
 * all instances, used only when the request names no time range. Both profile handlers step
 * through fixed-width time buckets and fill them from timestamp-ordered lists, using indices that
 * only move forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.WebApi.BE;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Each public handler method takes the request and its parsed query and returns a complete
    /// HTTP response. A missing required parameter produces an error response with a numeric code
    /// instead of an exception.
    /// </summary>
    internal class Report : RequestHandler
    {
        /// <summary>
        /// Each Report instance builds its own repositories through the factories when its fields
        /// are initialised.
        /// </summary>
        private readonly IChargingSessionRepository _chargingSessionRepository = ChargingSessionRepositoryFactory.Create();
        private readonly IChargingAuthorizationRepository _chargingAuthorizationRepository = ChargingAuthorizationRepositoryFactory.Create();
        private readonly IEventRepository _eventRepository = EventRepositoryFactory.Create();
        private readonly IEnergyConsumptionRepository _energyConsumptionRepository = EnergyConsumptionRepositoryFactory.Create();
        private readonly IPowerRepository _powerRepository = PowerRepositoryFactory.Create();
        /// <summary>
        /// Supplied by the caller. It is used only for synchronous calls to the power management
        /// master, whose IOException is read as "not operational".
        /// </summary>
        private readonly IPowerManagementService _pms;
        /// <summary>
        /// Fixed at construction. It sizes each bucket's connector array, in which connector id N
        /// is stored at index N-1.
        /// </summary>
        private readonly int _nConnectors; // number of connectors in the chargepoint

        /// <summary>
        /// The result of GetDashboardData. BuildingConsumption stays null unless the additional
        /// data was requested and the master answered with a value.
        /// </summary>
        internal class DashboardData
        {
            public int NumberOfSessions;
            public float Energy;
            public float? BuildingConsumption;
            public float? SavedByInch;
        }

        /// <summary>
        /// One row of the monthly consumption series. StartInterval is the first day of the month,
        /// Consumption sums the sessions' ActiveEnergyConsumed and Cost sums their EnergyCosts.
        /// </summary>
        internal class MonthlyDashboardAggregates
        {
            public DateTime StartInterval;
            public float Consumption;
            public float Cost;

            public MonthlyDashboardAggregates(DateTime startInterval, float consumption, float cost)
            {
                StartInterval = startInterval;
                Consumption = consumption;
                Cost = cost;
            }
        }

        #region Constructors

        /// <summary>
        /// Reads the settings once, so connectors added to the settings later are not seen by this
        /// instance.
        /// </summary>
        public Report(IPowerManagementService pms) {
            ChargePointSettings settings = ChargePointSettingsProvider.Settings;

            // Counts connectors across all EVSEs; for example, EVSEs with 1 and 2 connectors give
            // 3.
            _nConnectors = settings.Evses.Sum(e => e.Connectors.Length);

            _pms = pms;
        }

        #endregion

        /// <summary>
        /// Counts and lists the sessions whose charging started in the given range, using two
        /// separate repository queries. With getAdditionalData set it also asks the master for
        /// aggregate inlet (building) consumption over the same range.
        /// </summary>
        public DashboardData GetDashboardData(DateTime from, DateTime to, bool getAdditionalData = true) {
            int numberOfSessions = _chargingSessionRepository.CountChargingSessions(chargingStartedTimeFrom: from, chargingStartedTimeTo: to);
            // Sessions with a null ActiveEnergyConsumed add nothing to the sum, and an empty range
            // sums to 0.
            float energy = _chargingSessionRepository.ListChargingSessions(chargingStartedTimeFrom: from, chargingStartedTimeTo: to).Sum(x => x.ActiveEnergyConsumed) ?? 0f;
            DashboardData data = new DashboardData {
                NumberOfSessions = numberOfSessions,
                Energy = energy,
                BuildingConsumption = null,
                SavedByInch = null
            };
            if (getAdditionalData) {
                try {
                    // A synchronous call to the power management master that is limited to the
                    // Inlet measurement location.
                    ClusterEnergyConsumption consumption = _pms.CallMasterSync<GetAggregateClusterEnergyConsumptionResponse>(new GetClusterEnergyConsumptionRequest {
                        From = from,
                        To = to,
                        Location = MeasurementLocationType.Inlet
                    }).Consumption;
                    // A null Consumption means the master had no aggregate, so BuildingConsumption
                    // keeps its null.
                    if (consumption != null) {
                        data.BuildingConsumption = consumption.Value.Total;
                    }
                }
                catch (IOException) { }     // power management not operational
                data.SavedByInch = null;
            }
            return data;
        }

        /// <summary>
        /// Holds the last dashboard content built for a request without a time range. It is static,
        /// so every Report instance and every request shares it.
        /// </summary>
        static private object cachedValue = null;
        /// <summary>
        /// Its initial value lies far in the past, so the first request without a range always
        /// rebuilds and stores the content.
        /// </summary>
        static private DateTime LastCachedTime = new DateTime(2000, 1, 1);
        /// <summary>
        /// Cached content is reused for 90 seconds (0 hours, 1 minute, 30 seconds) after the time
        /// it was stamped.
        /// </summary>
        static private TimeSpan CacheInterval = new TimeSpan(0, 1, 30);

        /// <summary>
        /// Returns this month's and last month's dashboard totals plus a monthly series of energy
        /// and cost. Without startTime and endTime the series covers the rolling 12 months ending
        /// with the current month and may be served from the static cache; otherwise it covers the
        /// months of the given range.
        /// </summary>
        public HttpResponse GetDashboardConsumption(HttpRequest request, Query query) {
            DateTime now = DateTime.Now;
            DateTime firstDayOfThisMonth = new DateTime(now.Year, now.Month, 1);

            // Runs from the first of the current month up to the first of the next month, and
            // includes the master call for building consumption.
            DashboardData amt = GetDashboardData(firstDayOfThisMonth, firstDayOfThisMonth.AddMonths(1));

            DateTime now2 = DateTime.Now;
            // Going back one month from January wraps to December of the previous year, because
            // AddMonths handles the year.
            DateTime firstDayOfLastMonth = new DateTime(now2.Year, now2.Month, 1).AddMonths(-1);
            DashboardData lmt = GetDashboardData(firstDayOfLastMonth, firstDayOfLastMonth.AddMonths(1));

            object content = null;
            bool useCache = false;
            bool saveCache = false;

           
            Option<DateTime> startTime = query.AsDateTime("startTime");
            Option<DateTime> endTime = query.AsDateTime("endTime");

            // Only parameterless requests may read or refresh the cache, since any explicit range
            // produces content that differs from the default.
            if (!startTime.HasValue && !endTime.HasValue)
            {
                // A hit happens when fewer than 90 seconds have passed since LastCachedTime was
                // last stamped.
                if (LastCachedTime + CacheInterval > DateTime.Now) {
                    useCache = true;
                }
                else {
                    // The stamp is set when the refresh begins, before the content is built.
                    LastCachedTime = DateTime.Now;
                    saveCache = true;
                }
            }


            if (!useCache) {

                // The default start is the first of the month eleven months back; for example, if
                // now is in March, the series starts on the first of April of the previous year.
                DateTime firstDayOfCurrentMonth = startTime.HasValue ? new DateTime(startTime.Value.Year, startTime.Value.Month, 1) : new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddYears(-1).AddMonths(1);
                // An explicit endTime moves to the first of the month after its month, so that
                // whole month is included. Without one, the end is one year after the start, which
                // gives 12 months ending with the current month.
                DateTime endDate = endTime.HasValue ? new DateTime(endTime.Value.Year, endTime.Value.Month, 1).AddMonths(1) : firstDayOfCurrentMonth.AddYears(1);


                // 731 days lets any 24-month span through, whether it covers 730 days or, with a
                // leap day, 731, while 25 months always fail. If the end comes before the start,
                // the difference is negative and passes, and the loop below adds no rows.
                if ((endDate - firstDayOfCurrentMonth).TotalDays > 731)
                {
                    return BuildErrorResponse(1607, "Interval is bigger than 2 years.");
                }

                // Passes false so the totals for the whole range make no call to the master.
                DashboardData consumption = GetDashboardData(firstDayOfCurrentMonth, endDate, false);

                List<MonthlyDashboardAggregates> monthlyDashboardAggregates = new List<MonthlyDashboardAggregates>();

                // Adds one row per calendar month from the start up to the end. Each month queries
                // the sessions twice, once to sum energy and once to sum costs.
                for (DateTime currentDay = firstDayOfCurrentMonth; currentDay < endDate; currentDay = currentDay.AddMonths(1))
                {
                    DateTime currentDayEndTime = currentDay.AddMonths(1);
                    float energy = _chargingSessionRepository.ListChargingSessions(chargingStartedTimeFrom: currentDay, chargingStartedTimeTo: currentDayEndTime).Sum(x => x.ActiveEnergyConsumed) ?? 0f;
                    float enerycost = _chargingSessionRepository.ListChargingSessions(chargingStartedTimeFrom: currentDay, chargingStartedTimeTo: currentDayEndTime).Sum(x => x.EnergyCosts) ?? 0f;
                    monthlyDashboardAggregates.Add (new MonthlyDashboardAggregates(currentDay, energy, enerycost));

                }

                // Bundles both month totals, the totals for the whole range and the monthly series
                // into one anonymous object.
                content = new
                {
                    thisMonth = amt,
                    lastMonth = lmt,
                    numberOfSessions = consumption.NumberOfSessions,
                    energy = consumption.Energy,
                    consumption = monthlyDashboardAggregates
                };

                // Only a parameterless request that missed the cache stores its content, replacing
                // the previous entry.
                if (saveCache) {
                    cachedValue = content;
                }

            }
            else {
                // A hit returns the stored object unchanged, including the thisMonth and lastMonth
                // values from when it was built; the totals computed above are not used.
                content = cachedValue;
            }

            return BuildSuccessResponse(0, "content", content);
        }

        /// <summary>
        /// Optional filters are passed to the repository as Options; pageNumber and pageSize are
        /// required. The count uses the same filters without ordering or paging, so PagingInfo can
        /// describe the full result alongside the single page returned.
        /// </summary>
        public HttpResponse ListChargingSessions(HttpRequest request, Query query) {
            Option<DateTime> fromDateTime = query.AsDateTime("chargingStartedTimeFrom");
            Option<DateTime> toDateTime = query.AsDateTime("chargingStartedTimeTo");
            Option<UserIdentificationType> identificationType = query.As<UserIdentificationType>("identificationType");
            Option<UserIdentificationSource> identificationSource = query.As<UserIdentificationSource>("identificationSource");
            Option<long?> userId = query.AsNullableLong("userId");
            Option<ChargingSessionStopReason?> chargingSessionStopReason = query.AsNullable<ChargingSessionStopReason>("chargingSessionStopReason");
            Option<string> orderByColumn = query["orderByColumn"];
            Option<OrderDirection> orderDirection = query.As<OrderDirection>("orderDirection");
            Option<int> pageNumber = query.AsInt("pageNumber");
            if (!pageNumber.HasValue)
                return BuildErrorResponse(1601, "Missing pageNumber");
            Option<int> pageSize = query.AsInt("pageSize");
            if (!pageSize.HasValue)
                return BuildErrorResponse(1602, "Missing pageSize");

            // Must use the same filter arguments as the list call below, or the paging totals
            // would not match the rows.
            int totalCount = _chargingSessionRepository.CountChargingSessions(userId: userId, userIdentificationType: identificationType,
                userIdentificationSource: identificationSource, chargingSessionStopReason: chargingSessionStopReason,
                chargingStartedTimeFrom: fromDateTime, chargingStartedTimeTo: toDateTime);
            IList<ChargingSessionWithUserIdentification> items = _chargingSessionRepository.ListChargingSessions(userId: userId,
                userIdentificationType: identificationType, userIdentificationSource: identificationSource, chargingSessionStopReason: chargingSessionStopReason,
                chargingStartedTimeFrom: fromDateTime, chargingStartedTimeTo: toDateTime,
                orderByColumn: orderByColumn, orderDirection: orderDirection,
                pageNumber: pageNumber, pageSize: pageSize);
            return BuildSuccessResponse(0, "content", items.ToArray(), "pagingInfo", new PagingInfo(totalCount, pageSize.Value));
        }

        /// <summary>
        /// Follows the same pattern as ListChargingSessions, using the authorization filters and
        /// the startedTime range.
        /// </summary>
        public HttpResponse ListChargingAuthorizations(HttpRequest request, Query query) {
            Option<DateTime> fromDateTime = query.AsDateTime("startedTimeFrom");
            Option<DateTime> toDateTime = query.AsDateTime("startedTimeTo");
            Option<UserIdentificationType> identificationType = query.As<UserIdentificationType>("identificationType");
            Option<UserIdentificationSource> identificationSource = query.As<UserIdentificationSource>("identificationSource");
            Option<long?> userId = query.AsNullableLong("userId");
            Option<ChargingAuthorizationStatus> authorizationStatus = query.As<ChargingAuthorizationStatus>("authorizationStatus");
            Option<string> orderByColumn = query["orderByColumn"];
            Option<OrderDirection> orderDirection = query.As<OrderDirection>("orderDirection");
            Option<int> pageNumber = query.AsInt("pageNumber");
            if (!pageNumber.HasValue)
                return BuildErrorResponse(1601, "Missing pageNumber");
            Option<int> pageSize = query.AsInt("pageSize");
            if (!pageSize.HasValue)
                return BuildErrorResponse(1602, "Missing pageSize");

            // Applies the same filters as the list call below but without ordering or paging, so
            // the total describes every matching authorization.
            int totalCount = _chargingAuthorizationRepository.CountChargingAuthorizations(startedTimeFrom: fromDateTime, startedTimeTo: toDateTime,
                userId: userId, userIdentificationType: identificationType, userIdentificationSource: identificationSource, authorizationStatus: authorizationStatus);
            IList<ChargingAuthorizationWithUserIdentification> items = _chargingAuthorizationRepository.ListChargingAuthorizations(startedTimeFrom: fromDateTime, startedTimeTo: toDateTime,
                userId: userId, userIdentificationType: identificationType, userIdentificationSource: identificationSource, authorizationStatus: authorizationStatus,
                orderByColumn: orderByColumn, orderDirection: orderDirection,
                pageNumber: pageNumber, pageSize: pageSize);
            return BuildSuccessResponse(0, "content", items.ToArray(), "pagingInfo", new PagingInfo(totalCount, pageSize.Value));
        }

        /// <summary>
        /// Lists only the authorizations rejected locally or remotely in the last day or week,
        /// newest first. The period value must be exactly "Day" or "Week"; anything else returns
        /// error 1604.
        /// </summary>
        public HttpResponse ListUnknownChargingAuthorizations(HttpRequest request, Query query) {
            // The lookback is measured from UTC now rather than local time.
            DateTime now = DateTime.UtcNow;
            Option<string> period = query["period"];
            if (!period.HasValue)
                return BuildErrorResponse(1603, "Missing period");
            DateTime fromDateTime;
            switch (period.Value) {
                case "Day": fromDateTime = now.AddDays(-1.0); break;
                case "Week": fromDateTime = now.AddDays(-7.0); break;
                default:
                    return BuildErrorResponse(1604, "Invalid period (Day, Week)");
            }
            // The repository returns every authorization since fromDateTime, and the status filter
            // is applied in memory afterwards, so the order from the repository is kept.
            return BuildGetResponse(
                _chargingAuthorizationRepository.ListChargingAuthorizations(startedTimeFrom: fromDateTime, orderByColumn: "startedTime",
                orderDirection: OrderDirection.DESC).Where(a => a.AuthorizationStatus == ChargingAuthorizationStatus.InvalidLocal
                || a.AuthorizationStatus == ChargingAuthorizationStatus.InvalidRemote).ToArray()
            );
        }

        /// <summary>
        /// Follows the same paging pattern as the other list handlers, here over events filtered by
        /// time, connector, type, category and priority.
        /// </summary>
        public HttpResponse ListEvents(HttpRequest request, Query query) {
            Option<DateTime> timestampFrom = query.AsDateTime("timestampFrom");
            Option<DateTime> timestampTo = query.AsDateTime("timestampTo");
            Option<int?> connectorId = query.AsNullableInt("connectorId");
            Option<EventTypeEnum> eventType = query.As<EventTypeEnum>("eventType");
            Option<EventCategory> eventCategory = query.As<EventCategory>("eventCategory");
            Option<EventPriority> eventPriority = query.As<EventPriority>("eventPriority");
            Option<string> orderByColumn = query["orderByColumn"];
            Option<OrderDirection> orderDirection = query.As<OrderDirection>("orderDirection");
            Option<int> pageNumber = query.AsInt("pageNumber");
            if (!pageNumber.HasValue)
                return BuildErrorResponse(1601, "Missing pageNumber");
            Option<int> pageSize = query.AsInt("pageSize");
            if (!pageSize.HasValue)
                return BuildErrorResponse(1602, "Missing pageSize");

            // Uses the same filters as the list call below but without ordering or paging, so the
            // total covers all matching events.
            int totalCount = _eventRepository.CountEvents(timestampFrom: timestampFrom, timestampTo: timestampTo, connectorId: connectorId,
                eventType: eventType, eventCategory: eventCategory, eventPriority: eventPriority);
            IList<Event> items = _eventRepository.ListEvents(timestampFrom: timestampFrom, timestampTo: timestampTo, connectorId: connectorId,
                eventType: eventType, eventCategory: eventCategory, eventPriority: eventPriority,
                orderByColumn: orderByColumn, orderDirection: orderDirection,
                pageNumber: pageNumber, pageSize: pageSize);
            return BuildSuccessResponse(0, "content", items.ToArray(), "pagingInfo", new PagingInfo(totalCount, pageSize.Value));
        }

        /// <summary>
        /// Builds one JSON row per consumption interval, holding each connector's summed energy
        /// and, on request, the building, cluster, solar and wind totals. Both fromTime and toTime
        /// are required.
        /// </summary>
        public HttpResponse GetLoadProfile(HttpRequest request, Query query) {
            Option<DateTime> from = query.AsDateTime("fromTime");
            Option<DateTime> to = query.AsDateTime("toTime");
            if (!from.HasValue)
                return BuildErrorResponse(1605, "Missing fromTime");
            if (!to.HasValue)
                return BuildErrorResponse(1606, "Missing toTime");

            bool includeClusterPower = false;
            Option<string> measures = query["measure"];
            if (measures.HasValue && measures.Value != null) {
                // A substring test, so a value such as "connectors,building" also turns on the
                // cluster measurements.
                includeClusterPower = measures.Value.Contains("building") || measures.Value.Contains("cluster");
            }

            TimeSpan interval = Zenvibex.Charging.Common.Const.ConsumptionInterval;
            List<Newtonsoft.Json.Linq.JObject> json = new List<Newtonsoft.Json.Linq.JObject>();
            IList<EnergyConsumption> energyConsumptions = _energyConsumptionRepository.ListConsumptions(from.Value, to.Value);
            IList<ClusterEnergyConsumption> clusterEnergyConsumptions = null;

            // If the master call fails with IOException, clusterEnergyConsumptions stays null; the
            // flag passed to ToJObject stays true, but the cluster fields stay empty.
            if (includeClusterPower) {
                try {
                    clusterEnergyConsumptions = _pms.CallMasterSync<GetClusterEnergyConsumptionResponse>(new GetClusterEnergyConsumptionRequest {
                        From = from.Value,
                        To = to.Value
                    }).Consumptions;
                }
                catch (IOException) {
                    // power management not operational
                }
            }
            

            // These indices persist across buckets. Each record is consumed exactly once, which
            // relies on both lists being ordered by Timestamp.
            int energyConsumptionIndex = 0, clusterEnergyConsumptionIndex = 0;

            // Buckets start at from.Value.AlignedUp(interval) and continue while the bucket start
            // is before toTime. Records later than the last bucket's end are never consumed.
            for (DateTime time = from.Value.AlignedUp(interval); time < to.Value; time += interval) {
                // A null entry means there was no record for that connector in this bucket, which
                // keeps it distinct from a measured zero.
                loadProfile item = new loadProfile() { time = time, connectors = new float?[_nConnectors] };

                // Only the upper bound is tested, so records dated before the first bucket start
                // are counted in the first bucket.
                for (; energyConsumptionIndex < energyConsumptions.Count && energyConsumptions[energyConsumptionIndex].Timestamp < time + interval; ++energyConsumptionIndex) {
                    EnergyConsumption ec = energyConsumptions[energyConsumptionIndex];
                    // Records with connector id 0 or an id above the connector count are skipped,
                    // which keeps the index inside the array.
                    if (ec.ConnectorId > 0 && ec.ConnectorId <= _nConnectors) {
                        // The null entry is replaced with 0 first, because adding to a null float?
                        // leaves it null.
                        item.connectors[ec.ConnectorId - 1] = item.connectors[ec.ConnectorId - 1] ?? 0;
                        item.connectors[ec.ConnectorId - 1] += ec.TotalConsumption;
                    }
                }
                
                if (clusterEnergyConsumptions != null) {
                    for (; clusterEnergyConsumptionIndex < clusterEnergyConsumptions.Count && clusterEnergyConsumptions[clusterEnergyConsumptionIndex].Timestamp < time + interval;
                        ++clusterEnergyConsumptionIndex) {
                        ClusterEnergyConsumption cec = clusterEnergyConsumptions[clusterEnergyConsumptionIndex];
                        // Each location adds to its own field. Locations other than these four are
                        // consumed without adding to any field.
                        switch (cec.MeasurementLocation) {
                            case MeasurementLocationType.Inlet:
                                // Starts from 0 for the same reason as the connector entries:
                                // lifted addition on null stays null.
                                item.building = item.building ?? 0f;
                                item.building += cec.Value.Total;
                                break;
                            case MeasurementLocationType.Outlet:
                                item.cluster = item.cluster ?? 0f;
                                item.cluster += cec.Value.Total;
                                break;
                            case MeasurementLocationType.Solar:
                                item.solar = item.solar ?? 0f;
                                item.solar += cec.Value.Total;
                                break;
                            case MeasurementLocationType.Wind:
                                item.wind = item.wind ?? 0f;
                                item.wind += cec.Value.Total;
                                break;
                        }
                    }
                }

                // includeClusterPower is passed along with the row when it is converted to JSON.
                json.Add(item.ToJObject(includeClusterPower));
            }
            return BuildGetResponse(json);
        }

        /// <summary>
        /// Mirrors GetLoadProfile over power samples and PowerInterval. Connector values take the
        /// last sample in each bucket, while cluster values are summed.
        /// </summary>
        public HttpResponse GetPowerProfile(HttpRequest request, Query query) {
            Option<DateTime> from = query.AsDateTime("fromTime");
            Option<DateTime> to = query.AsDateTime("toTime");
            if (!from.HasValue)
                return BuildErrorResponse(1605, "Missing fromTime");
            if (!to.HasValue)
                return BuildErrorResponse(1606, "Missing toTime");

            bool includeClusterPower = false;
            Option<string> measures = query["measure"];
            if (measures.HasValue && measures.Value != null) {
                includeClusterPower = measures.Value.Contains("building") || measures.Value.Contains("cluster");
            }

            TimeSpan interval = Zenvibex.Charging.Common.Const.PowerInterval;
            List<Newtonsoft.Json.Linq.JObject> json = new List<Newtonsoft.Json.Linq.JObject>();
            IList<Common.BE.ConnectorPower> connectorPowers = _powerRepository.ListPower(from.Value, to.Value);
            IList<ClusterPower> clusterPowers = null;

            if (includeClusterPower) {
                try {
                    clusterPowers = _pms.CallMasterSync<GetClusterPowerResponse>(new GetClusterPowerRequest {
                        From = from.Value,
                        To = to.Value
                    }).Powers;
                }
                catch (IOException) {
                    // power management not operational
                }
            }

            // As in GetLoadProfile, these indices only move forward, so both power lists must be
            // ordered by Timestamp.
            int connectorPowerIndex = 0, clusterPowerIndex = 0;

            for (DateTime time = from.Value.AlignedUp(interval); time < to.Value; time += interval) {
                loadProfile item = new loadProfile() { time = time, connectors = new float?[_nConnectors] };

                for (; connectorPowerIndex < connectorPowers.Count && connectorPowers[connectorPowerIndex].Timestamp < time + interval; ++connectorPowerIndex) {
                    Common.BE.ConnectorPower cp = connectorPowers[connectorPowerIndex];
                    if (cp.ConnectorId > 0 && cp.ConnectorId <= _nConnectors) {
                        // Overwrites rather than adds, so samples of 3 and then 5 in one bucket
                        // give 5.
                        item.connectors[cp.ConnectorId - 1] = cp.Power.Total;
                    }
                }

                if (clusterPowers != null) {
                    // Cluster samples in a bucket are summed by location, so samples of 3 and 5
                    // give 8.
                    for (; clusterPowerIndex < clusterPowers.Count && clusterPowers[clusterPowerIndex].Timestamp < time + interval; ++clusterPowerIndex) {
                        ClusterPower cep = clusterPowers[clusterPowerIndex];
                        switch (cep.MeasurementLocation) {
                            case MeasurementLocationType.Inlet:
                                item.building = item.building ?? 0f;
                                item.building += cep.Value.Total;
                                break;
                            case MeasurementLocationType.Outlet:
                                item.cluster = item.cluster ?? 0f;
                                item.cluster += cep.Value.Total;
                                break;
                            case MeasurementLocationType.Solar:
                                item.solar = item.solar ?? 0f;
                                item.solar += cep.Value.Total;
                                break;
                            case MeasurementLocationType.Wind:
                                item.wind = item.wind ?? 0f;
                                item.wind += cep.Value.Total;
                                break;
                        }
                    }
                }

                // A bucket with no samples still produces a row, with null connector values.
                json.Add(item.ToJObject(includeClusterPower));
            }
            return BuildGetResponse(json);
        }
    }
}
