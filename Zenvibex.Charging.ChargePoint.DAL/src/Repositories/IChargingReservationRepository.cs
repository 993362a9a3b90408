using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Repository for persistent storage of <see cref="ChargingReservation"/> objects.
    /// </summary>
    public interface IChargingReservationRepository
    {
        /// <summary>
        /// Remove the oldest charging reservations so the remaining amount is <paramref name="numberLeft"/> (at most).
        /// </summary>
        /// <param name="numberLeft">The number of entries to be left in the DB.</param>
        void DeleteOldReservations(int numberLeft);

        /// <summary>
        /// Set the status attribute of a charging reservation to <see cref="ChargingReservationStatus.Canceled"/>.
        /// </summary>
        /// <param name="chargingReservationId">The ID of the charging reservation.</param>
        /// <param name="status">Cancel statut of the reservation.</param>
        /// <returns>True if status attribute where set to <see cref="ChargingReservationStatus.Canceled"/>; false otherwise.</returns>
        bool CancelChargingReservation(long chargingReservationId, ChargingReservationStatus status);

        /// <summary>
        /// Once a reservation ends it prevents it from appearing as active.
        /// </summary>
        /// <param name="chargingReservationId">The ID of the charging reservation.</param>
        /// <param name="status">Status the reservation will change to.</param>
        /// <returns>True on success; false otherwise.</returns>
        public bool FinishReservation(long chargingReservationId, ChargingReservationStatus status);

        /// <summary>
        /// Retrieve a specified charging reservation from the DB.
        /// </summary>
        /// <param name="chargingReservationId">The ID of the charging reservation.</param>
        /// <returns>The specified charging reservation; <see langword="null"/> if not found.</returns>
        ChargingReservation GetChargingReservation(long chargingReservationId);

        /// <summary>
        /// Retrieve a list of charging reservations matching the specified filter criteria.
        /// </summary>
        /// <param name="connectorId">If set only return reservations for the specified connector.</param>
        /// <param name="identificationCode">If set only return reservations for a specific user identification code.</param>
        /// <param name="parentIdentificationCode">If set only return reservations for a specific parent user identification code.</param>
        /// <param name="backendReservationId">The backend reservation ID; null for local reservations.</param>
        /// <param name="status">If set only return reservations in a specific status.</param>
        /// <param name="expiryFrom">If set only return reservations with an expiry time not earlier than this value.</param>
        /// <param name="expiryTo">If set only return reservations with an expiry time not later than this value.</param>
        /// <returns>A list of reservations matching the specified filter criteria.</returns>
        IList<ChargingReservation> ListChargingReservations(Option<int> connectorId = default(Option<int>),
            Option<string> identificationCode = default(Option<string>),
            Option<string> parentIdentificationCode = default(Option<string>),
            Option<int> backendReservationId = default(Option<int>),
            Option<ChargingReservationStatus> status = default(Option<ChargingReservationStatus>),
            Option<DateTime> expiryFrom = default(Option<DateTime>),
            Option<DateTime> expiryTo = default(Option<DateTime>));

        /// <summary>
        /// Save a new charging reservation to the DB.
        /// </summary>
        /// <param name="reservation">The new charging reservation to be saved.</param>
        /// <returns>The ID of the charging reservation.</returns>
        long SaveChargingReservation(ChargingReservation reservation);

        /// <summary>
        /// Update an existing charging reservation to the DB.
        /// </summary>
        /// <param name="reservation">The new charging reservation to be saved.</param>
        /// <returns>True if update was successful; false otherwise.</returns>
        bool UpdateChargingReservation(ChargingReservation reservation);
    }
}
