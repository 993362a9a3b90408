/*
 * Resolves and records charging authorizations using two injected repositories and a shared
 * logger, with no other state. Identification lookups read user identifications by source (remote
 * start list, local list, cache). Authorization outcomes are saved as ChargingAuthorization
 * records. A central-system reply status is written into the cache by inserting or updating a
 * record. GetMostRecentIdentificationFromLocalListOrCache checks the local list and the cache only
 * as the charge point authorization settings allow, and it prefers the newer entry.
 * DoesWhiteListMatchRemote checks whether a local list entry agrees with the status the central
 * system returned.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public class AuthorizationManager : IAuthorizationManager
    {
        private readonly IUserIdentificationRepository _userIdentificationRepository;
        private readonly IChargingAuthorizationRepository _chargingAuthorizationRepository;
        /// <summary>
        /// Stores the repositories as given; every method depends on them, so they must be
        /// non-null.
        /// </summary>
        public AuthorizationManager(
            IUserIdentificationRepository userIdentificationRepository,
            IChargingAuthorizationRepository chargingAuthorizationRepository
            )
        {
            this._userIdentificationRepository = userIdentificationRepository;
            this._chargingAuthorizationRepository = chargingAuthorizationRepository;
        }

        /// <summary>
        /// Builds one ChargingAuthorization from the arguments and returns whatever long the
        /// repository's save yields. ResolvedTime is stamped with the current UTC time, while
        /// StartedTime comes from the caller, so the two can differ.
        /// </summary>
        public long SaveAuthorization(int connectorId, IdTag identificationCode, UserIdentification identification,
            UserIdentificationType identificationType, ChargingAuthorizationSource authorizationSource,
            ChargingAuthorizationStatus authorizationStatus, DateTime startedTime)
        {
            var authorization = new ChargingAuthorization
            {
                UserIdentificationType = identificationType,
                AuthorizationSource = authorizationSource,
                AuthorizationStatus = authorizationStatus,
                ConnectorId = connectorId,
                IdentificationCode = identificationCode.ToString(),
                ResolvedTime = DateTime.UtcNow,
                StartedTime = startedTime
            };
            // With no matching identification, UserId and UserIdentificationId keep their
            // defaults, so an unknown tag is still recorded with its raw code.
            if (identification != null)
            {
                authorization.UserId = identification.UserId;
                authorization.UserIdentificationId = identification.UserIdentificationId;
            }
            
            return this._chargingAuthorizationRepository.SaveChargingAuthorization(authorization);
        }

        /// <summary>
        /// Despite the method name, this queries the RemoteStartList source, not LocalList. It
        /// returns the first match, or null when there is none.
        /// </summary>
        public UserIdentification GetIdentificationFromChargerLocalList(IdTag identificationCode)
        {
            return this._userIdentificationRepository.ListUserIdentifications(
                userIdentificationSource: UserIdentificationSource.RemoteStartList,
                identificationCode:identificationCode.ToString()).FirstOrDefault();
        }

        /// <summary>
        /// Returns the most recent identification from the local list or cache.
        /// </summary>
        public UserIdentification GetMostRecentIdentificationFromLocalListOrCache(IdTag identificationCode)
        {
            // Each source is read only when its setting flag is on. With both flags off, the
            // method returns null without touching the repository.
            var settings = ChargePointSettingsProvider.Settings;
            UserIdentification result = null;
            if (settings.Authorization.OcppLocalAuthListEnabled)
            {
                result = this._userIdentificationRepository.ListUserIdentifications(
                    userIdentificationSource: UserIdentificationSource.LocalList,
                    identificationCode: identificationCode.ToString()).FirstOrDefault();
            }

            if (settings.Authorization.OcppAuthorizationCacheEnabled)
            {
                var cacheResult = this._userIdentificationRepository.ListUserIdentifications(
                    userIdentificationSource: UserIdentificationSource.Cache,
                    identificationCode: identificationCode.ToString()).FirstOrDefault();
                // With no local list hit, the cache result is used as is, and it may also be null.
                if (result == null)
                {
                    result = cacheResult;
                } 
                else if (cacheResult != null)
                {
                    // The strictly newer InsertedTime wins. A local entry at 10:00 and a cache
                    // entry at 10:05 gives the cache entry. Equal times keep the local entry.
                    result = (result.InsertedTime < cacheResult.InsertedTime) ? cacheResult : result;
                }
            }

            return result;
        }

        /// <summary>
        /// Updates the authorization cache
        /// </summary>
        /// <returns>Returns the cache entry used for the update</returns>
        public UserIdentification UpdateAuthorizationCache(IdTagInfo idTag, IdTag? identificationCode, UserIdentificationType userIdentificationType)
        {

            try
            {
                // Accepted and ConcurrentTx both count as Authorized. Any status not listed here
                // becomes Invalid.
                var userIdentificationStatus = idTag.Status switch
                {
                    AuthorizationStatus.Accepted => UserIdentificationStatus.Authorized,
                    AuthorizationStatus.ConcurrentTx => UserIdentificationStatus.Authorized,
                    AuthorizationStatus.Blocked => UserIdentificationStatus.Blocked,
                    AuthorizationStatus.Expired => UserIdentificationStatus.Expired,
                    _ => UserIdentificationStatus.Invalid
                };

                // try to find an identification in the cache that matches the identificationCode
                var existingIdentification = this._userIdentificationRepository.ListUserIdentifications(
                    default, default, UserIdentificationSource.Cache, default,
                    identificationCode?.ToString(), default, default, false).FirstOrDefault();

                // With no cached record for the code, a new cache record is created. It carries
                // the reply's expiry, the new status and the caller's identification type.
                if (existingIdentification == null)
                {
                    // insert a new record
                    existingIdentification = new UserIdentification
                    {
                        ExpirationDate = idTag.ExpiryDate,
                        UserIdentificationType = userIdentificationType,
                        UserIdentificationSource = UserIdentificationSource.Cache,
                        UserIdentificationStatus = userIdentificationStatus,
                        IdentificationCode = identificationCode?.ToString()
                    };
                    // The object passed in is the one returned, so the caller sees whatever the
                    // save sets on it.
                    this._userIdentificationRepository.SaveLocalUserIdentification(existingIdentification);
                }
                else
                {
                    // update the status of the existing record
                    existingIdentification.ExpirationDate = idTag.ExpiryDate;
                    // Only expiry and status are refreshed; the record's stored identification
                    // type is kept even if the caller passed a different one.
                    existingIdentification.UserIdentificationStatus = userIdentificationStatus;
                    this._userIdentificationRepository.UpdateLocalUserIdentification(existingIdentification);
                }

                // Returns the inserted or updated record.
                return existingIdentification;
            }
            catch(Exception ex)
            {
                // Any exception from the status mapping or the repository ends up here and turns
                // into a null return, so callers must handle null.
                _log.Error(ex, "Could not update authorization cache. IdTagInfo: {0}, identificationCode: {1}, userIdentificationType: {2}",
                    JsonHelper.Serialize(idTag), identificationCode, userIdentificationType);
                return null;
            }
        }

        /// <summary>
        /// Does the white list match remote.
        /// </summary>
        /// <param name="remoteStatus">Remote status of the result from the response.</param>
        /// <param name="identificationCode">Identification code of the whitelist to search.</param>
        /// <returns><c>true</c> if match is made; otherwise <c>false</c>.</returns>
        public bool DoesWhiteListMatchRemote(AuthorizationStatus remoteStatus, IdTag identificationCode)
        {
            // Only the LocalList source is compared; cache entries play no part in this check.
            var identifications = this._userIdentificationRepository.ListUserIdentifications(
                userIdentificationSource: UserIdentificationSource.LocalList,
                identificationCode:identificationCode.ToString());
            // Duplicates are only logged; the first one listed decides the result.
            if(identifications.Count > 1)
            {
                _log.Warn("Multiple active identifications for code {0}", identificationCode);
            }
            var identification = identifications.FirstOrDefault();
            if(identification == null)
            {
                // A code absent from the local list has nothing to contradict the remote status,
                // so it counts as a match.
                return true;
            }
            // The local status must agree with the remote one. A local Blocked entry with a remote
            // Accepted gives false. A local Authorized entry accepts either Accepted or
            // ConcurrentTx from the remote.
            switch(identification.UserIdentificationStatus)
            {
                case UserIdentificationStatus.Authorized:
                    return ((remoteStatus == AuthorizationStatus.Accepted) || (remoteStatus == AuthorizationStatus.ConcurrentTx));
                case UserIdentificationStatus.Blocked:
                    return (remoteStatus == AuthorizationStatus.Blocked);
                case UserIdentificationStatus.Expired:
                    return (remoteStatus == AuthorizationStatus.Expired);
                default:
                    // Invalid and any other local status match only a remote Invalid.
                    return (remoteStatus == AuthorizationStatus.Invalid);
            }
        }

        #region Private

        /// <summary>
        /// One static logger serves every instance.
        /// </summary>
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        #endregion
    }
}
