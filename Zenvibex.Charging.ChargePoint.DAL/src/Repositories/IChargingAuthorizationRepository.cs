/*
 * Defines the storage contract for charging authorizations: counting and listing them by filters,
 * saving, updating and trimming old records. Each filter is an Option parameter with a default
 * value, so callers pass only the criteria they want. Listing uses the same filters as counting
 * and adds ordering and paging.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public interface IChargingAuthorizationRepository
    {
        void DeleteOldAuthorizations(int numberLeft);
        /// <summary>
        /// Takes the same filter set as ListChargingAuthorizations, without ordering and paging, so
        /// a total and a page can be computed from identical criteria.
        /// </summary>
        int CountChargingAuthorizations(
            Option<long> chargingAuthorizationId = default,
            Option<string> identificationCode = default,
            Option<UserIdentificationType> userIdentificationType = default,
            Option<UserIdentificationSource> userIdentificationSource = default,
            Option<long?> userIdentificationId = default,
            Option<long?> userId = default,
            Option<DateTime> startedTimeFrom = default,
            Option<DateTime> startedTimeTo = default,
            Option<ChargingAuthorizationSource> authorizationSource = default,
            Option<ChargingAuthorizationStatus> authorizationStatus = default,
            Option<long?> connectorId = default);

        /// <summary>
        /// Filters typed Option&lt;long?&gt; can carry a set-but-null value, which is distinct from
        /// leaving the filter out.
        /// </summary>
        IList<ChargingAuthorizationWithUserIdentification> ListChargingAuthorizations(
            Option<long> chargingAuthorizationId = default,
            Option<string> identificationCode = default,
            Option<UserIdentificationType> userIdentificationType = default,
            Option<UserIdentificationSource> userIdentificationSource = default,
            Option<long?> userIdentificationId = default,
            Option<long?> userId = default,
            Option<DateTime> startedTimeFrom = default,
            Option<DateTime> startedTimeTo = default,
            Option<ChargingAuthorizationSource> authorizationSource = default,
            Option<ChargingAuthorizationStatus> authorizationStatus = default,
            Option<long?> connectorId = default,
            Option<string> orderByColumn = default,
            Option<OrderDirection> orderDirection = default,
            Option<int> pageNumber = default,
            Option<int> pageSize = default);
        /// <summary>
        /// Returns a long, the same key type that the chargingAuthorizationId filter uses.
        /// </summary>
        long SaveChargingAuthorization(ChargingAuthorization authorization);
        bool UpdateChargingAuthorization(ChargingAuthorization authorization);
    }
}
