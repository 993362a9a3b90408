/*
 * Builds the last-session part of a status response from the charging session repository.
 */
using System.Linq;
using Zenvibex.Charging.ChargePoint.WebApi.BE;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    internal partial class SystemInformation
    {
        /// <summary>
        /// The connector's most recently started session; null when it has none.
        /// </summary>
        private GeneralStatusResponse.LastSession GetLastSession(int connectorId)
        {
            // Ordering by chargingStartedTime descending with a page size of 1 keeps only the
            // latest started session; FirstOrDefault turns an empty page into null.
            var session = _chargingSessionRepository.ListChargingSessions(connectorId: connectorId, orderByColumn: "chargingStartedTime",
                orderDirection: OrderDirection.DESC, pageNumber: 1, pageSize: 1).FirstOrDefault();
            if (session == null)
            {
                return null;
            }

            // Null columns become the type's default, so a session without recorded energy reports
            // 0 and one without an end time reports the default DateTime.
            return new GeneralStatusResponse.LastSession
            {
                chargingDuration = session.ChargingDuration ?? default,
                chargingEndedTime = session.ChargingEndedTime ?? default,
                energyConsumed = session.ActiveEnergyConsumed ?? 0,
                chargingSessionStopReason = session.ChargingSessionStopReason ?? default
            };
        }
    }
}
