using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Database interface for serializing all charging sessions that have been made on the charge point.
    /// </summary>
    public interface IChargingSessionRepository
    {
        /// <summary>
        /// Remove the oldest charging sessions so the remaining amount is <paramref name="numberLeft"/> (at most).
        /// </summary>
        /// <param name="numberLeft">The number of entries to be left in the DB.</param>
        void DeleteOldSessions(int numberLeft);

        /// <summary>
        /// Set the status attribute of a charging session to <see cref="ChargingSessionStatus.Completed"/>.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session.</param>
        /// <param name="chargingEndedTime">
        /// The timestamp when the charging ended (vehicle was disconnected).
        /// </param>
        /// <param name="timeSpentCharging">The time spent charging, in seconds.</param>
        /// <param name="meterValueEnd">The meter reading at the end of the session.</param>
        /// <param name="activeEnergyConsumed">The energy consumed during this session.</param>
        /// <param name="maxSessionPower">The maximum power consumed during this session.</param>
        /// <param name="chargingSessionStatus">The charging session status.</param>
        /// <param name="chargingSessionStopReason">The charging session stop reason.</param>
        /// <param name="energyCosts">An estimate of how much this charging session costs in terms of electricity; <see langword="null"/> is <paramref name="energyCosts"/> is not overridden.</param>
        /// <param name="gridConnectionCosts">An estimate of the grid connection cost for this charging session; <see langword="null"/> is <paramref name="gridConnectionCosts"/> is not overridden.</param>
        /// <param name="powerManagementSavings">How much money was saved thanks to power management; <see langword="null"/> is <paramref name="powerManagementSavings"/> is not overridden.</param>
        /// <param name="powerManagementOverloadInterventions">
        /// The number of times an overload limit was set during this charging session; <see langword="null"/> is <paramref name="powerManagementOverloadInterventions"/> is not overridden.
        /// </param>
        /// <returns>True if status attribute and meter value were set succesfully; false otherwise.</returns>
        bool FinishChargingSession(long chargingSessionId, DateTime chargingEndedTime, TimeSpan timeSpentCharging,
            ulong meterValueEnd, float activeEnergyConsumed, float maxSessionPower,
            ChargingSessionStatus chargingSessionStatus, ChargingSessionStopReason chargingSessionStopReason,
            float? energyCosts = null, float? gridConnectionCosts = null, float? powerManagementSavings = null,
            int? powerManagementOverloadInterventions = null);

        /// <summary>
        /// Retrieve the ID of the backend transaction (issued by the back end) that corresponds to the specified charging session.
        /// </summary>
        /// <param name="chargingSessionId">The charging session ID (assigned by this charge point).</param>
        /// <returns>The backend transaction ID; <see langword="null"/> if no transaction ID is known or the specified charging session does not exist.</returns>
        int? GetBackendTransactionId(long chargingSessionId);

        /// <summary>
        /// Retrieve a charging session with the specified ID.
        /// </summary>
        /// <param name="chargingSessionId">The charging session ID (assigned by this charge point).</param>
        /// <returns>The charging session object corresponding to the specified charging session ID; <see langword="null"/> if no transaction ID with the given <paramref name="chargingSessionId"/> is found.</returns>
        ChargingSession GetChargingSession(long chargingSessionId);

        /// <summary>
        /// Retrieve the charging session that has been started but no stop transaction has been received.
        /// </summary>
        /// <returns>The charging session; <see langword="null"/> if such a session does not exist.</returns>
        ChargingSession GetLastUnfinishedChargingSession();

        /// <summary>
        /// Retrieve the number of charging sessions that match the specifed filtering criteria.
        /// </summary>
        /// <param name="connectorId">If set only return entries for the specified connector.</param>
        /// <param name="userId">If set only return entries for the specified user.</param>
        /// <param name="userIdentificationId">If set only return entries for the specified user identification.</param>
        /// <param name="userIdentificationType">If set only return entries of the specified user identification type (this is useful when comparing against an existing authorization cache).</param>
        /// <param name="userIdentificationSource">If set only return entries with the specified user identification source.</param>
        /// <param name="chargingSessionStopReason">If set only return entries with the specified charging session stop reason.</param>
        /// <param name="chargingStartedTimeFrom">If set only return entries with charging started times that are either equal to or bigger than this.</param>
        /// <param name="chargingStartedTimeTo">If set only return entries charging started times that are either equal to or smaller than this.</param>
        /// <param name="minMaxSessionPower">If set only return entries maximum session power bigger than or equal to this.</param>
        /// <param name="maxMaxSessionPower">If set only return entries maximum session power smaller than or equal to this.</param>
        /// <param name="sentToPrimaryMaster">If set only return entries with the matching record in the outbound queue for the primary controller.</param>
        /// <param name="sentToSecondaryMaster">If set only return entries with the matching record in the outbound queue for the secondary controller.</param>
        /// <returns>The total number of charging sessions matching the given criteria.</returns>
        int CountChargingSessions(Option<int> connectorId = default(Option<int>),
            Option<long?> userId = default(Option<long?>), Option<long?> userIdentificationId = default(Option<long?>),
            Option<UserIdentificationType> userIdentificationType = default(Option<UserIdentificationType>),
            Option<UserIdentificationSource> userIdentificationSource = default(Option<UserIdentificationSource>),
            Option<ChargingSessionStopReason?> chargingSessionStopReason = default(Option<ChargingSessionStopReason?>),
            Option<DateTime> chargingStartedTimeFrom = default(Option<DateTime>),
            Option<DateTime> chargingStartedTimeTo = default(Option<DateTime>),
            Option<float?> minMaxSessionPower = default(Option<float?>),
            Option<float?> maxMaxSessionPower = default(Option<float?>),
            Option<bool> sentToPrimaryMaster = default(Option<bool>), Option<bool> sentToSecondaryMaster = default(Option<bool>));

        /// <summary>
        /// Retrieve a list of charging sessions that match the specifed filtering criteria.
        /// </summary>
        /// <param name="connectorId">If set only return entries for the specified connector.</param>
        /// <param name="userId">If set only return entries for the specified user.</param>
        /// <param name="userIdentificationId">If set only return entries for the specified user identification.</param>
        /// <param name="userIdentificationType">If set only return entries of the specified user identification type (this is useful when comparing against an existing authorization cache).</param>
        /// <param name="userIdentificationSource">If set only return entries with the specified user identification source.</param>
        /// <param name="chargingSessionStopReason">If set only return entries with the specified charging session stop reason.</param>
        /// <param name="chargingStartedTimeFrom">If set only return entries with charging started times that are either equal to or bigger than this.</param>
        /// <param name="chargingStartedTimeTo">If set only return entries charging started times that are either equal to or smaller than this.</param>
        /// <param name="minMaxSessionPower">If set only return entries maximum session power bigger than or equal to this.</param>
        /// <param name="maxMaxSessionPower">If set only return entries maximum session power smaller than or equal to this.</param>
        /// <param name="sentToPrimaryMaster">If set only return entries with the matching record in the outbound queue for the primary controller.</param>
        /// <param name="sentToSecondaryMaster">If set only return entries with the matching record in the outbound queue for the secondary controller.</param>
        /// <param name="orderByColumn">The database column to order the returned entries by; see also <paramref name="orderDirection"/>.</param>
        /// <param name="orderDirection">The direction of ordering; see also <paramref name="orderByColumn"/>.</param>
        /// <param name="pageNumber">The page number to retrieve; see also <paramref name="pageSize"/>.</param>
        /// <param name="pageSize">The size of a page of results; enables paging; see also <paramref name="pageNumber"/>.</param>
        /// <returns>A list of charging sessions matching the given criteria.</returns>
        IList<ChargingSessionWithUserIdentification> ListChargingSessions(Option<int> connectorId = default(Option<int>),
            Option<long?> userId = default(Option<long?>), Option<long?> userIdentificationId = default(Option<long?>),
            Option<UserIdentificationType> userIdentificationType = default(Option<UserIdentificationType>),
            Option<UserIdentificationSource> userIdentificationSource = default(Option<UserIdentificationSource>),
            Option<ChargingSessionStopReason?> chargingSessionStopReason = default(Option<ChargingSessionStopReason?>),
            Option<DateTime> chargingStartedTimeFrom = default(Option<DateTime>),
            Option<DateTime> chargingStartedTimeTo = default(Option<DateTime>),
            Option<float?> minMaxSessionPower = default(Option<float?>),
            Option<float?> maxMaxSessionPower = default(Option<float?>),
            Option<bool> sentToPrimaryMaster = default(Option<bool>), Option<bool> sentToSecondaryMaster = default(Option<bool>),
            Option<string> orderByColumn = default(Option<string>),
            Option<OrderDirection> orderDirection = default(Option<OrderDirection>), Option<int> pageNumber = default(Option<int>),
            Option<int> pageSize = default(Option<int>));

        /// <summary>
        /// Save a new charging session to the DB.
        /// </summary>
        /// <param name="session">The new charging session to be saved.</param>
        /// <returns>The ID of the charging session.</returns>
        long SaveChargingSession(ChargingSession session);

        /// <summary>
        /// Update the backend transaction ID of an existing charging session.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session to be updated.</param>
        /// <param name="backendTransactionId">The backend transaction ID to be stored.</param>
        /// <returns>True on success; false otherwise.</returns>
        bool UpdateChargingSessionBackendTransaction(long chargingSessionId, int backendTransactionId);

        /// <summary>
        /// Update the <see cref="ChargingSession.ChargingSessionDepartureTime"/> value of an existing charging session.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session to be updated.</param>
        /// <param name="departureTime">The UTC timestamp of the (forecasted) user vehicle departure time.</param>
        /// <returns>True on success; false otherwise.</returns>
        bool UpdateChargingSessionDepartureTime(long chargingSessionId, DateTime departureTime);

        /// <summary>
        /// Update the <see cref="ChargingSession.ChargingSessionDisconnectedTime"/> value of an existing charging session.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session to be updated.</param>
        /// <param name="disconnectedTime">The UTC timestamp of the vehicle connector disconnect event.</param>
        /// <returns>True on success; false otherwise.</returns>
        bool UpdateChargingSessionDisconnectedTime(long chargingSessionId, DateTime disconnectedTime);

        /// <summary>
        /// Update the <see cref="ChargingSession.SentToPrimaryMaster"/> and <see cref="ChargingSession.SentToSecondaryMaster"/> flags
        /// of an existing charging session.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session to be updated.</param>
        /// <param name="sentToPrimaryMaster">The value of <see cref="ChargingSession.SentToPrimaryMaster"/> flag that should be set.</param>
        /// <param name="sentToSecondaryMaster">The value of <see cref="ChargingSession.SentToSecondaryMaster"/> flag that should be set.</param>
        /// <returns>True on success; false otherwise.</returns>
        bool UpdateChargingSessionMasterSync(long chargingSessionId, bool sentToPrimaryMaster, bool sentToSecondaryMaster);

        /// <summary>
        /// Update the <see cref="ChargingSession.ParkingEnded"/> value of an existing charging session.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session to be updated.</param>
        /// <param name="parkingEnded">
        /// The UTC timestamp that the vehicle stopped using a parking spade fee, i.e. either the vehicle is disconnected or parking spade becomes idle.
        /// </param>
        /// <returns>True on success; false otherwise.</returns>
        bool UpdateChargingSessionParkingEnded(long chargingSessionId, DateTime parkingEnded);

        /// <summary>
        /// Update the status attribute of a charging session.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session to be updated.</param>
        /// <param name="chargingSessionStatus">The new status to be updated to.</param>
        /// <returns>True if status attribute where set to the specifed value; false otherwise.</returns>
        bool UpdateChargingSessionStatus(long chargingSessionId, ChargingSessionStatus chargingSessionStatus);

        /// <summary>
        /// Update the vehicle characteristics of a charging session.
        /// </summary>
        /// <param name="chargingSessionId">The ID of the charging session to be updated.</param>
        /// <param name="minCurrent">The minimum charge current (lower cut-off).</param>
        /// <param name="maxCurrent">The maximum charge current.</param>
        /// <param name="numberOfPhases">The number of phases the vehicle charges on.</param>
        /// <returns>True if characteristics were updated successfully; false otherwise.</returns>
        bool UpdateChargingSessionVehicleCharacteristics(long chargingSessionId,
            float minCurrent, float maxCurrent, int numberOfPhases);
    }
}
