/*
 * Keeps connector reservations in a repository and applies the charge point's reservation rules on
 * top of it. TryReserve checks the connector state and expiry, creates or refreshes the stored
 * record, then schedules a CancelExpiredReservations task on the scheduler it is handed. When that
 * task runs, CancelExpired marks due records Expired and enqueues an internal cancel event for
 * each record that has a backend id. The list-then-write steps in TryReserve, Cancel and
 * CancelExpired share one lock per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class ReservationManager : IReservationManager
    {
        /// <summary>
        /// Longest time, in milliseconds, that CancelExpired waits for each enqueued cancel event;
        /// with three expired backend reservations the loop can block for up to 15 s.
        /// </summary>
        private const int WaitForEventThreadMs = 5000;
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IChargingReservationRepository _reservationRepository;
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly object _repositoryLock = new object();

        public ReservationManager(IChargingReservationRepository reservationRepository,
            IInternalEventQueueAccess internalEventQueue)
        {
            _reservationRepository = reservationRepository;
            _internalEventQueue = internalEventQueue;
        }

        /// <summary>
        /// True when at least one given connector has an Active reservation in the repository query
        /// made with the current time; an empty connector list gives false.
        /// </summary>
        public bool AnyReserved(IEnumerable<int> connectorIds)
        {
            var now = DateTime.UtcNow;
            var reservations = _reservationRepository.ListChargingReservations(default, default,
                default, default, ChargingReservationStatus.Active, now, default);
            return connectorIds.Any(cid => reservations.Any(r => r.ConnectorId == cid));
        }

        public bool TryOccupy(int connectorId, IdTag idTag, IdTag? parentIdTag,
            out Option<ChargingReservation> reservation)
        {
            var now = DateTime.UtcNow;
            // Only the first Active reservation listed for the connector decides the answer: a
            // matching tag or matching parent tag allows occupying, and anything else refuses it.
            // With no Active reservation on the connector, the method answers true with no
            // reservation.
            foreach (var res in _reservationRepository.ListChargingReservations(default, default, default, default, ChargingReservationStatus.Active, now, default).Where(r => r.ConnectorId == connectorId))
            {
                if (res.IdentificationCode == idTag || parentIdTag.HasValue && res.ParentIdentificationCode == parentIdTag.Value)
                {
                    // A match hands the reservation back only when it has a backend id; otherwise
                    // the result is true with None.
                    reservation = res.BackendReservationId.HasValue
                        ? Option.Some(res)
                        : Option.None;
                    return true;
                }

                reservation = Option.None;
                return false;
            }

            reservation = Option.None;
            return true;
        }

        public ReservationStatus TryReserve(ConnectorState connectorState, int backendReservationId, IdTag idTag, IdTag? parentIdTag,
            DateTime expiry, ITaskSchedulerService taskScheduler)
        {
            // Available is the only state that can lead to Accepted; Faulted and Occupied get
            // their own codes, and any other state is Rejected.
            switch (connectorState.State)
            {
                case ConnectorStateEnum.Faulted:
                    return ReservationStatus.Faulted;

                case ConnectorStateEnum.Available: {
                    Option<ChargingReservation> existingRes = Option<ChargingReservation>.None;
                    var now = DateTime.UtcNow;
                    if (expiry <= now) {
                        return ReservationStatus.Invalid;
                    }

                    // Listing and writing happen under one lock, so two concurrent requests cannot
                    // both see the connector free and both store an Active reservation.
                    lock (_repositoryLock) {
                        var existingReservations = _reservationRepository.ListChargingReservations(
                            default, default, default,
                            default, default, now,
                            default);
                        foreach (var res in existingReservations) {
                            // A record with the same backend id is reused rather than duplicated;
                            // if several match, the last one listed is kept. Any other Active
                            // record on this connector rejects the request at once, even when a
                            // matching record was already found.
                            if (res.BackendReservationId == backendReservationId) {
                                existingRes = res;
                            }
                            else if (res.ChargingReservationStatus == ChargingReservationStatus.Active &&
                                     res.ConnectorId == connectorState.ConnectorId) {
                                return ReservationStatus.Rejected; // another reservation on the same connector is still active
                            }
                        }

                        if (existingRes.HasValue) {
                            // Refreshing overwrites connector, status, expiry and both tags, so a
                            // repeated backend id can move the reservation to another connector;
                            // ReceivedDate stays as read.
                            existingRes.Value.ConnectorId = connectorState.ConnectorId;
                            existingRes.Value.ChargingReservationStatus = ChargingReservationStatus.Active;
                            existingRes.Value.ExpiryDate = expiry;
                            existingRes.Value.IdentificationCode = idTag.ToString();
                            existingRes.Value.ParentIdentificationCode = parentIdTag.ToString();
                            _reservationRepository.UpdateChargingReservation(existingRes.Value);
                        }
                        else {
                            _reservationRepository.SaveChargingReservation(new ChargingReservation()
                            {
                                ConnectorId = connectorState.ConnectorId,
                                ChargingReservationStatus = ChargingReservationStatus.Active,
                                ReceivedDate = now,
                                ExpiryDate = expiry,
                                IdentificationCode = idTag.ToString(),
                                ParentIdentificationCode = parentIdTag.ToString(),
                                BackendReservationId = backendReservationId
                            });
                        }
                    }

                    // The expiry check runs five seconds after expiry: for an expiry of 12:00:00,
                    // the task time is 12:00:05. That time is also the cutoff CancelExpired later
                    // receives. The task is scheduled after the lock is released.
                    taskScheduler.Schedule(
                        new ScheduledTask()
                        {
                            Type = ScheduledTaskType.CancelExpiredReservations,
                            Time = expiry.AddSeconds(5),
                            RetriesLeft = 1
                        }); // some delay to make sure OCTT was able to detect expired status..
                    return ReservationStatus.Accepted;
                }
                case ConnectorStateEnum.Occupied:
                    return ReservationStatus.Occupied; // an already occupied connector can't be reserved

                default:
                    return ReservationStatus.Rejected;
            }
        }

        /// <summary>
        /// Finishes only an Active record with the given backend id, taking the first one listed,
        /// and returns it as listed. Null means nothing Active matched and nothing was changed.
        /// </summary>
        public ChargingReservation Cancel(int backendReservationId, ChargingReservationStatus status)
        {
            lock (_repositoryLock) {
                var reservation = _reservationRepository
                    .ListChargingReservations(default, default, default,
                        backendReservationId, ChargingReservationStatus.Active, default, default)
                    .FirstOrDefault();

                if (reservation == null) {
                    return null;
                }

                _reservationRepository.FinishReservation(reservation.ChargingReservationId, status);
                return reservation;
            }
        }

        /// <summary>
        /// Runs in two phases. Under the lock, each Active record up to toTime is finished as
        /// Expired. Then, outside the lock, each of those records with a backend id gets a
        /// CancelReservationTask, and the thread waits up to WaitForEventThreadMs for it. Other
        /// locked calls on this manager are therefore not held up by the event queue.
        /// </summary>
        public void CancelExpired(DateTime toTime)
        {
            IList<ChargingReservation> res;
            lock (_repositoryLock) {
                res = _reservationRepository.ListChargingReservations(default, default,
                    default, default, ChargingReservationStatus.Active, default,
                    toTime);

                foreach (var reservation in res) {
                    _reservationRepository.FinishReservation(reservation.ChargingReservationId,
                        ChargingReservationStatus.Expired);
                }
            }

            foreach (var reservation in res) {
                if (reservation.BackendReservationId != null) {
                    using var task = new CancelReservationTask(reservation.ConnectorId, reservation.BackendReservationId.Value, true);
                    _internalEventQueue.Enqueue(task);
                    // A timeout only logs a warning; the record is already Expired in the
                    // repository and the loop moves on.
                    if (!task.WaitForTaskToComplete(WaitForEventThreadMs))
                        _log.Warn("Expired reservation {0} for BackendReservationId {1} not present on any EVSE",
                            reservation.ChargingReservationId, reservation.BackendReservationId.Value);
                }
            }
        }

        /// <summary>
        /// Returns -1 both when no record has this id and when the record has no backend id.
        /// </summary>
        public int GetBackendReservationId(long chargingReservationId)
        {
            lock (_repositoryLock) {
                var reservation = _reservationRepository.GetChargingReservation(chargingReservationId);
                if (reservation != null && reservation.BackendReservationId != null) {
                    return reservation.BackendReservationId.Value;
                }
            }
            return -1;
        }

        public void StopSession(long chargingReservationId)
        {
            lock (_repositoryLock) {
                _reservationRepository.FinishReservation(chargingReservationId, ChargingReservationStatus.Finished);
            }
        }
    }
}
