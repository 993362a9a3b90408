using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Database interface for serializing all sent and unsent messages to be sent to the central system (SteVe).
    /// </summary>
    public interface IUnsentMessageRepository
    {
        /// <summary>
        /// Removes all stored messages from the DB.
        /// </summary>
        void Clear();

        /// <summary>
        /// Get the oldest message that is unsent.
        /// </summary>
        /// <returns>The oldest unsent message; <see langword="null"/> if no such message exist.</returns>
        SerializedCentralSystemCall Peek();

        /// <summary>
        /// Remove a specific call from the DB.
        /// </summary>
        /// <param name="callId">The ID of the call to be removed.</param>
        /// <returns> True if the call was successfully deleted or the Id not found in the DB.
        /// False if there was an error in the removal of the call from the DB or the call is being used at the moment.</returns>
        bool Remove(long callId);

        /// <summary>
        /// Remove all entries from the DB that are associated with the specified charging session.
        /// </summary>
        /// <param name="chargingSessionId">The charging session ID.</param>
        /// <returns>The number of entries deleted.</returns>
        int RemoveSession(long chargingSessionId);

        /// <summary>
        /// Save a new call that has taken place to the DB.
        /// </summary>
        /// <param name="call">The serialized call to be saved.</param>
        /// <returns>The ID of the call.</returns>
        long Save(SerializedCentralSystemCall call);

        /// <summary>
        /// Delete unsent old messages leaving the required amount available.
        /// </summary>
        /// <param name="callType">The central system call type.</param>
        /// <param name="numberLeft">Number of messages to be left.</param>
        void Trim(CentralSystemCallType callType, int numberLeft);

        /// <summary>
        /// Remove the oldest status notifications so the remaining amount is <paramref name="numberLeft"/> (at most).
        /// </summary>
        /// <param name="numberLeft">The number of entries to be left in the DB.</param>
        /// <param name="isEventnotification">If set only deal with entries where they are a part of the event notification logic.</param>
        /// <param name="hasErrorCode">If set only deal with entries that have an Error Code.</param>
        /// <param name="connectorId">If set only deal with entries for the specified connector.</param>
        void TrimStatusNotifications(int numberLeft, Option<bool> isEventnotification = default(Option<bool>),
            Option<bool> hasErrorCode = default(Option<bool>), Option<int> connectorId = default(Option<int>));

        /// <summary>
        /// Remove the oldest start and stop transaction so the remaining amount is <paramref name="numberLeft"/> (at most).
        /// </summary>
        /// <param name="numberLeft">
        /// The number of entries to be left in the DB.
        /// If <paramref name="numberLeft"/> is set to <c>0</c> then no messages will be deleted.
        /// </param>
        void TrimStartStopTransactions(int numberLeft);

        /// <summary>
        /// Update the number o failed retries of a record.
        /// </summary>
        /// <param name="callId">The central system call ID to be updated.</param>
        /// <param name="numRetries">The value that should be set.</param>
        /// <returns>True on success; false otherwise.</returns>
        bool UpdateNumRetries(long callId, int numRetries);
    }
}
