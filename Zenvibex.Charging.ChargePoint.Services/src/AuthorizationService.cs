/*
 * Decides whether an identification tag may start charging by trying, in order, plug-and-charge,
 * the charger's local list, optional local pre-authorization, the central system and finally
 * offline rules. Authorize keeps the tag data, start time, source and rejection flag in instance
 * fields, which Accept, Reject and the started-event guard then read. Each call overwrites these
 * fields, so one instance handles one attempt at a time. Every path ends in Accept or Reject. Both
 * save the decision through the manager and enqueue an internal event and a diagnostic event.
 * Reject also sounds the error beep.
 */
using System;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class AuthorizationService : IAuthorizationService
    {
        private readonly IInternalEventQueueAccess _internalEventQueueAccess;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;

        private readonly AuthorizationManager _authorizationManager;

        /// <summary>
        /// UTC time taken at the start of each Authorize call; it is both the timestamp saved with
        /// the decision and the reference for every expiry comparison.
        /// </summary>
        private DateTime _startedTime;

        private AuthorizationEventData _authorizationEventData;
        /// <summary>
        /// Saved with the decision. Authorize sets it to Local, switches it to Remote before asking
        /// the central system, and switches it back to Local when it falls back to offline rules.
        /// </summary>
        private ChargingAuthorizationSource _authorizationSource;
        /// <summary>
        /// Set when pre-authorization found the tag but it was not authorized or had expired; if
        /// the central system then gives no response, the attempt is rejected without trying the
        /// offline rules.
        /// </summary>
        private bool _isLocallyRejected;

        /// <summary>
        /// Never cleared, so a given instance enqueues the started event at most once across all
        /// its Authorize calls.
        /// </summary>
        private bool _isAuthorizationStartedEventEnqueued;

        public AuthorizationService(IInternalEventQueueAccess internalEventQueueAccess,
            IUserIdentificationRepository userIdentificationRepository,
            IChargingAuthorizationRepository chargingAuthorizationRepository,
            IDiagnosticEventQueue diagnosticEventQueue)
        {
            // Only the event queue is checked here; the other arguments are stored or passed on as
            // given.
            if (internalEventQueueAccess == null)
            {
                throw new ArgumentNullException(nameof(internalEventQueueAccess));
            }

            _internalEventQueueAccess = internalEventQueueAccess;
            _diagnosticEventQueue = diagnosticEventQueue;

            // All lookups, cache updates and saved decisions go through this manager, which wraps
            // the two repositories.
            _authorizationManager = new AuthorizationManager(
                userIdentificationRepository, chargingAuthorizationRepository);
        }

        /// <summary>
        /// Returns true when the current tag equals the identification code of the charging session
        /// on any EVSE whose charging data is active; it reads _authorizationEventData, so it must
        /// run after Authorize has set that field.
        /// </summary>
        private bool IsTagInActiveSessions()
        {
            foreach (var evse in EventThreadStateSnapshotProvider.Get().Evses.Where(x=>x.ChargingData.IsActive))
            {
                // A session that cannot be loaded is treated as not matching, so a failure on one
                // EVSE does not stop the others from being checked.
                try
                {
                    var tag = ChargingSessionRepositoryFactory.Create().GetChargingSession(evse.ChargingData.ChargingSessionId).IdentificationCode;
                    if (_authorizationEventData.IdTag == tag)
                    {
                        return true;
                    }
                }
                catch
                {
                    // ignore
                }

            }

            return false;
        }
        public bool Authorize(AuthorizationEventData authorizationEventData)
        {
            var settings = ChargePointSettingsProvider.Settings;

            _startedTime = DateTime.UtcNow;

            _authorizationSource = ChargingAuthorizationSource.Local;

            _isLocallyRejected = false;

            _authorizationEventData = authorizationEventData;

            var commHandler = CommHandlerProvider.Instance;

            var authorizationType = settings.Authorization.Type;

            // Plug-and-charge overwrites the presented tag with the configured one and always
            // returns true; the central system is only told, never asked.
            if (authorizationType == AuthorizationType.PlugAndCharge)
            {
                _authorizationEventData.IdTag = new IdTag(settings.Authorization.PlugAndChargeIDTag);

                // The notice is skipped when there is no comm handler or when the configured tag
                // already belongs to an active session.
                if (commHandler != null && !IsTagInActiveSessions())
                {
                    var plugAndChargeCall = new AuthorizeCall
                    {
                        Request = new AuthorizeRequest { IdTag = _authorizationEventData.IdTag },
                        UserIdentificationType = UserIdentificationType.plugAndCharge
                    };

                    // Not awaited and its response is never read, so the local acceptance below
                    // does not depend on it.
                    commHandler.SendAsync(plugAndChargeCall);
                }

                return Accept(ChargingAuthorizationStatus.LocallyAccepted);
            }

            if (_authorizationEventData.IdTag == null)
            {
                return Reject(ChargingAuthorizationStatus.LocallyInvalid);
            }

            // In both RFID modes the charger's local list is consulted first; a tag missing from
            // it is rejected at once under PnC_RFID, while under RFID it falls through to the
            // checks below.
            if (authorizationType == AuthorizationType.PnC_RFID || authorizationType == AuthorizationType.RFID)
            {
                // Look up the tag in the charger's local list
                var localUserIdentification = _authorizationManager.GetIdentificationFromChargerLocalList(_authorizationEventData.IdTag);

                if (localUserIdentification != null)
                {
                    _authorizationEventData.UserId = localUserIdentification.UserId;
                    _authorizationEventData.UserIdentificationId = localUserIdentification.UserIdentificationId;

                    // Authorized maps to LocallyAccepted, Inoperative to Inoperative and Blocked
                    // to LocallyBlocked; any other status maps to LocallyInvalid.
                    switch (localUserIdentification.UserIdentificationStatus)
                    {
                        case UserIdentificationStatus.Authorized:
                            return Accept(ChargingAuthorizationStatus.LocallyAccepted, localUserIdentification);

                        case UserIdentificationStatus.Inoperative:
                            return Reject(ChargingAuthorizationStatus.Inoperative, localUserIdentification);

                        case UserIdentificationStatus.Blocked:
                            return Reject(ChargingAuthorizationStatus.LocallyBlocked, localUserIdentification);

                        default:
                            return Reject(ChargingAuthorizationStatus.LocallyInvalid, localUserIdentification);

                    }
                }
                else if (authorizationType == AuthorizationType.PnC_RFID)
                {
                    return Reject(ChargingAuthorizationStatus.LocallyInvalid);
                }
            }

            UserIdentification localIdentification = null;
            // Pre-authorization accepts at once only an authorized entry whose expiry is missing
            // or strictly later than the start time; for example, an expiry equal to _startedTime
            // fails and marks the attempt as locally rejected. Any entry found is kept for the
            // offline stage further down.
            if (settings.Authorization.LocalPreAuthorize)
            {
                localIdentification = _authorizationManager.GetMostRecentIdentificationFromLocalListOrCache(_authorizationEventData.IdTag);

                if (localIdentification != null)
                {
                    _authorizationEventData.UserId = localIdentification.UserId;
                    _authorizationEventData.UserIdentificationId = localIdentification.UserIdentificationId;

                    if (localIdentification.UserIdentificationStatus == UserIdentificationStatus.Authorized &&
                        (!localIdentification.ExpirationDate.HasValue || localIdentification.ExpirationDate > _startedTime))
                    {
                        return Accept(ChargingAuthorizationStatus.Accepted, localIdentification);
                    }
                    
                    _isLocallyRejected = true;
                }
            }

            _authorizationSource = ChargingAuthorizationSource.Remote;

            // Enqueued before the blocking call so that the started event goes out before the
            // central system is waited on.
            EnsureAuthorizationStartedEventEnqueued();

            // With communication disabled the central system is skipped entirely and the decision
            // falls to the local stage below.
            if (settings.CentralSystem.CommunicationEnabled)
            {
                var authorizeCall = new AuthorizeCall
                {
                    Request = new AuthorizeRequest { IdTag = _authorizationEventData.IdTag },
                    UserIdentificationType = _authorizationEventData.UserIdentificationType
                };

                // Send the authorize request and wait for the response
                commHandler.SendSync(authorizeCall);

                // No response leads to the offline branch below.
                if (authorizeCall.Response != null)
                {
                    // The parent tag is copied whatever the status turns out to be.
                    _authorizationEventData.ParentIdTag = authorizeCall.Response.IdTagInfo.ParentIdTag;

                    // The central result is written into the cache first; the identification it
                    // returns supplies the id and type carried by the event data.
                    var authorizeUserIdentification =
                            _authorizationManager.UpdateAuthorizationCache(
                                authorizeCall.Response.IdTagInfo, _authorizationEventData.IdTag, _authorizationEventData.UserIdentificationType);

                    if (authorizeUserIdentification != null)
                    {
                        _authorizationEventData.UserIdentificationId = authorizeUserIdentification.UserIdentificationId;
                        _authorizationEventData.UserIdentificationType = authorizeUserIdentification.UserIdentificationType;
                    }

                    // Expiry is checked before status, so an Accepted reply whose expiry is at or
                    // before the start time is still rejected as Expired.
                    if (authorizeCall.Response.IdTagInfo.ExpiryDate != null && authorizeCall.Response.IdTagInfo.ExpiryDate <= _startedTime)
                    {
                        return Reject(ChargingAuthorizationStatus.Expired, authorizeUserIdentification);
                    }

                    switch (authorizeCall.Response.IdTagInfo.Status)
                    {
                        case AuthorizationStatus.Accepted:
                            return Accept(ChargingAuthorizationStatus.Accepted, authorizeUserIdentification);

                        case AuthorizationStatus.Blocked:
                            return Reject(ChargingAuthorizationStatus.Blocked, authorizeUserIdentification);

                        // ConcurrentTx is turned into an acceptance when the tag is already in an
                        // active session on this charger, and into a rejection otherwise.
                        case AuthorizationStatus.ConcurrentTx:
                            if (IsTagInActiveSessions())
                            {
                                return Accept(ChargingAuthorizationStatus.Accepted, authorizeUserIdentification);
                            }
                            return Reject(ChargingAuthorizationStatus.Other_ConcurrentTx, authorizeUserIdentification);

                        case AuthorizationStatus.Expired:
                            return Reject(ChargingAuthorizationStatus.Expired, authorizeUserIdentification);

                        default:
                            return Reject(ChargingAuthorizationStatus.Other_IdTagNotDeactivated, authorizeUserIdentification);
                    }
                }
                else
                {
                    // Could not get authorization from central system: try to authorize with the configured profile(s)

                    if (_isLocallyRejected)
                    {
                        // A rejection found during pre-authorization takes precedence over every
                        // offline rule.
                        return Reject(ChargingAuthorizationStatus.LocallyRejected);
                    }

                    // A tag that already belongs to an active session is accepted without further
                    // checks.
                    if (IsTagInActiveSessions())
                    {
                        return Accept(ChargingAuthorizationStatus.Accepted);
                    }

                    // Rejects unless unknown ids are allowed, or offline local authorization is on
                    // together with the local list or the cache; for example, with unknown ids not
                    // allowed, offline authorization on, list off and cache on, the attempt
                    // continues.
                    if (!settings.Authorization.AllowOfflineTxForUnknownId &&
                        (!settings.Authorization.LocalAuthorizeOffline ||
                        (!settings.Authorization.OcppLocalAuthListEnabled &&
                        !settings.Authorization.OcppAuthorizationCacheEnabled)))
                    {
                        return Reject(ChargingAuthorizationStatus.LocallyRejected);
                    }

                    // Offline configuration enabled: continue with the authorization process
                    _authorizationSource = ChargingAuthorizationSource.Local;
                }
            }
            else
            {
                _authorizationSource = ChargingAuthorizationSource.Local;
            }

            // Reuses the entry found during pre-authorization; the lookup runs here only if none
            // was found or pre-authorization was off.
            if (localIdentification == null)
            {
                localIdentification = _authorizationManager.GetMostRecentIdentificationFromLocalListOrCache(_authorizationEventData.IdTag);
            }

            if (localIdentification != null)
            {
                // Expiry at or before the start time is reported as LocallyBlocked here, not as
                // Expired as on the remote path.
                if (localIdentification.ExpirationDate != null && localIdentification.ExpirationDate <= _startedTime)
                {
                    return Reject(ChargingAuthorizationStatus.LocallyBlocked, localIdentification);
                }

                switch (localIdentification.UserIdentificationStatus)
                {
                    case UserIdentificationStatus.Authorized:
                        return Accept(ChargingAuthorizationStatus.LocallyAccepted, localIdentification);

                    case UserIdentificationStatus.Inoperative:
                        return Reject(ChargingAuthorizationStatus.Inoperative, localIdentification);

                    case UserIdentificationStatus.Blocked:
                        return Reject(ChargingAuthorizationStatus.LocallyBlocked, localIdentification);

                    default:
                        return Reject(ChargingAuthorizationStatus.LocallyInvalid, localIdentification);
                }
            }

            // A tag found nowhere is accepted only when unknown ids are allowed offline.
            if (settings.Authorization.AllowOfflineTxForUnknownId)
            {
                return Accept(ChargingAuthorizationStatus.LocallyAccepted);
            }

            return Reject(ChargingAuthorizationStatus.LocallyInvalid);
        }

        /// <summary>
        /// Saves first so that the accepted event carries the new ChargingAuthorizationId; 0 is
        /// passed as the first argument to SaveAuthorization. It always returns true, which
        /// Authorize passes straight back to its caller.
        /// </summary>
        private bool Accept(ChargingAuthorizationStatus authorizationStatus, UserIdentification identification = null)
        {
            // Ensure the authorization started event is emitted
            EnsureAuthorizationStartedEventEnqueued();

            // Save authorization
            _authorizationEventData.ChargingAuthorizationId = _authorizationManager.SaveAuthorization(
                0, _authorizationEventData.IdTag, identification, _authorizationEventData.UserIdentificationType, _authorizationSource, authorizationStatus, _startedTime);

            // Enqueue authorization accepted event
            var authorizationAcceptedEvent = new SomeAuthorizationAcceptedInternalEvent(_authorizationEventData, authorizationStatus);
            _internalEventQueueAccess.Enqueue(authorizationAcceptedEvent);

            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.AuthorizationSucceeded, "");

            return true;
        }

        /// <summary>
        /// Follows the same order as Accept, but enqueues a failed event, beeps and includes the
        /// status in the diagnostic text. It always returns false.
        /// </summary>
        private bool Reject(ChargingAuthorizationStatus authorizationStatus, UserIdentification identification = null)
        {
            // Ensure the authorization started event is emitted
            EnsureAuthorizationStartedEventEnqueued();

            // Save authorization
            _authorizationEventData.ChargingAuthorizationId = _authorizationManager.SaveAuthorization(
                0, _authorizationEventData.IdTag, identification, _authorizationEventData.UserIdentificationType, _authorizationSource, authorizationStatus, _startedTime);

            // Enqueue authorization failed event
            var authorizationFailedEvent = new AuthorizationFailedInternalEvent(_authorizationEventData, authorizationStatus);
            _internalEventQueueAccess.Enqueue(authorizationFailedEvent);

            DriverProvider.Instance.Beeper.Beep(BeepingMode.Error);

            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.AuthorizationFailed,$"Reason: {  authorizationStatus}");

            return false;
        }

        /// <summary>
        /// Called by Authorize before the remote request and by Accept and Reject. The flag is set
        /// before enqueueing, so the event is never enqueued twice.
        /// </summary>
        private void EnsureAuthorizationStartedEventEnqueued()
        {
            if (_isAuthorizationStartedEventEnqueued) return;

            _isAuthorizationStartedEventEnqueued = true;

            _internalEventQueueAccess.Enqueue(new AuthorizationStartedInternalEvent(_authorizationEventData));

        }
    }
}
