/*
 * Declares authorization lookups and updates keyed by IdTag. A user identification can be read
 * from the charger's local list, or from the local list or the cache. The local whitelist can be
 * compared against a remote AuthorizationStatus. An authorization can be saved for a connector
 * with its source, status and start time, and the cache can be updated from an IdTagInfo.
 */
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public interface IAuthorizationManager
    {
        UserIdentification GetIdentificationFromChargerLocalList(IdTag identificationCode);
        UserIdentification GetMostRecentIdentificationFromLocalListOrCache(IdTag identificationCode);
        bool DoesWhiteListMatchRemote(AuthorizationStatus remoteStatus, IdTag identificationCode);
        long SaveAuthorization(int connectorId, IdTag identificationCode, UserIdentification identification,
                                    UserIdentificationType identificationType, ChargingAuthorizationSource authorizationSource,
                                    ChargingAuthorizationStatus authorizationStatus, DateTime startedTime);
        UserIdentification UpdateAuthorizationCache(IdTagInfo idTag, IdTag? identificationCode, 
                                                        UserIdentificationType userIdentificationType);
    }
}
