/*
 * Declares storage for ClusterChargingSession records: pruning by a numberLeft count, fetching by
 * long id, listing them, and saving one, which returns a long.
 */
using Zenvibex.Charging.Common.PowerManagement.BE;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public interface IClusterChargingSessionRepository
    {
        void DeleteOldSessions(int numberLeft);

        ClusterChargingSession GetClusterChargingSession(long clusterChargingSessionId);

        IList<ClusterChargingSession> ListChargingSessions();

        long SaveChargingSession(ClusterChargingSession session);
    }
}
