/*
 * Declares the reservation operations the charge point uses: checking whether connectors are
 * reserved, letting a tag occupy a reserved connector, creating or refreshing a reservation, and
 * cancelling, expiring and finishing records. It also maps a local record id to its backend
 * reservation id.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// Manages connector reservations.
    /// </summary>
    public interface IReservationManager
    {
        bool AnyReserved(IEnumerable<int> connectorIds);

        bool TryOccupy(int connectorId, IdTag idTag, IdTag? parentIdTag, out Option<ChargingReservation> reservation);

        ReservationStatus TryReserve(ConnectorState connectorState, int backendReservationId, IdTag idTag, IdTag? parentIdTag,
            DateTime expiry, ITaskSchedulerService taskScheduler);

        ChargingReservation Cancel(int backendReservationId, ChargingReservationStatus status);

        void CancelExpired(DateTime toTime);

        /// <summary>
        /// ReservationManager answers -1 when the record is missing or carries no backend id.
        /// </summary>
        int GetBackendReservationId(long chargingReservationId);

        void StopSession(long chargingReservationId);
    }
}
