/*
 * Reservation contract for connectors: checking whether any of several connectors is reserved,
 * reserving with an expiry and a task scheduler, occupying with an id tag, cancelling by backend
 * id or everything expired by a time, and stopping a session.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface IReservationManager
    {
        bool AnyReserved(IEnumerable<int> connectorIds);

        /// <summary>
        /// Returns whether occupying succeeded; the out Option may hold the reservation involved.
        /// </summary>
        bool TryOccupy(int connectorId, IdTag idTag, IdTag? parentIdTag, out Option<ChargingReservation> reservation);

        ReservationStatus TryReserve(ConnectorState connectorState, int backendReservationId, IdTag idTag, IdTag? parentIdTag, DateTime expiry, ITaskSchedulerService taskScheduler);

        ChargingReservation Cancel(int backendReservationId, ChargingReservationStatus status);
        void CancelExpired(DateTime toTime);

        void StopSession(long chargingReservationId);
        
        /// <summary>
        /// Reservations have a long local id and an int backend id; this maps the former to the
        /// latter.
        /// </summary>
        int GetBackendReservationId(long chargingReservationId);
    }
}
