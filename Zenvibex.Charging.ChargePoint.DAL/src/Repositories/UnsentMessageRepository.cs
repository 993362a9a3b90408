/*
 * Keeps a queue of central system calls waiting to be sent, in the unsentMessage table. Save
 * appends a call and writes the database-assigned id back into it, Peek returns the call with the
 * lowest callId, and Remove or UpdateNumRetries then act on that id. Clear, RemoveSession and the
 * Trim methods delete rows in bulk. The Trim methods keep only the newest messages of a type or
 * group, ranked by timestamp. Each query failure is reported through the base class error reporter
 * and rethrown.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class UnsentMessageRepositoryFactory
    {
        public static IUnsentMessageRepository Create()
        {
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new UnsentMessageRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }
    }

    internal class UnsentMessageRepository : RepositoryBase, IUnsentMessageRepository
    {
        public UnsentMessageRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter) : base(settings, dbErrorReporter)
        {
        }

        public void Clear()
        {
            const string query = @"DELETE FROM unsentMessage";

            try
            {
                using var cmd = CreateCommand(query);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public SerializedCentralSystemCall Peek()
        {
            const string query =
@"SELECT
    centralSystemCallType,
    callId,
    connectorId,
    chargingSessionId,
    isEventNotification,
    hasErrorCode,
    timestamp,
    numRetries,
    serializedContent
FROM unsentMessage
ORDER BY callId ASC LIMIT 1";

            try
            {
                using var cmd = CreateCommand(query);
                using var reader = cmd.ExecuteReader();
                // Takes the row with the lowest callId; an empty table gives null rather than an
                // exception.
                return reader.Read() ? ReadSerializedCentralSystemCall(reader) : null;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public bool Remove(long callId)
        {
            const string query =
@"DELETE FROM unsentMessage
WHERE callId = ?;
SELECT changes()";

            try
            {
                using var cmd = CreateCommand(query, callId);
                // The trailing SELECT changes() makes the scalar result the number of rows the
                // DELETE removed, so false means no message had that callId.
                var nRowsModified = (long)cmd.ExecuteScalar();
                return nRowsModified != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public int RemoveSession(long chargingSessionId)
        {
            const string query =
@"DELETE FROM unsentMessage
WHERE chargingSessionId = ?;
SELECT changes()";

            try
            {
                using var cmd = CreateCommand(query, chargingSessionId);
                // changes() is unboxed as long before narrowing to int, since a direct cast of the
                // boxed value to int would fail.
                return (int)(long)cmd.ExecuteScalar();

            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public long Save(SerializedCentralSystemCall call)
        {
            // callId is left out of the column list, so the database assigns it.
            // last_insert_rowid() then returns the new row's rowid as the scalar result.
            const string query =
@"INSERT INTO unsentMessage (
    centralSystemCallType,
    connectorId,
    chargingSessionId,
    isEventNotification,
    hasErrorCode,
    timestamp,
    numRetries,
    serializedContent)
VALUES (?, ?, ?, ?, ?, ?, ?, ?);
SELECT last_insert_rowid()";

            try
            {
                using var cmd = CreateCommand(query, call.Type, call.ConnectorId, call.ChargingSessionId, call.IsEventNotification, call.HasErrorCode,
                    call.Timestamp, call.NumRetries, call.SerializedContent);
                // Stores the new id on the caller's object and returns it, so a later Remove or
                // UpdateNumRetries can use it.
                return call.CallId = (long)cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Keeps the numberLeft newest messages of one type, ordered by timestamp. The outer query
        /// matches on callId, not timestamp, so a message that shares a timestamp with a kept one
        /// does not change how many are kept.
        /// </summary>
        public void Trim(CentralSystemCallType callType, int numberLeft)
        {
            const string query =
@"DELETE FROM unsentMessage
WHERE centralSystemCallType = ? AND callId IN (
    SELECT callId
    FROM unsentMessage
    WHERE centralSystemCallType = ?
    ORDER BY timestamp DESC LIMIT -1 OFFSET ?)";

            try
            {
                // callType is passed twice because the outer DELETE and the inner SELECT each have
                // a type placeholder. These are filled in order, before numberLeft for the OFFSET.
                using var cmd = CreateCommand(query, callType, callType, numberLeft);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public void TrimStatusNotifications(int numberLeft, Option<bool> isEventNotification = default, Option<bool> hasErrorCode = default, Option<int> connectorId = default)
        {
            // The text ends inside an open subquery. It is only a valid statement once the ORDER
            // BY, OFFSET and closing parenthesis are appended after the optional filters.
            const string query =
@"DELETE FROM unsentMessage
WHERE callId IN (
    SELECT callId
    FROM unsentMessage
    WHERE centralSystemCallType = ?";

            try
            {
                using var cmd = CreateCommand(query, CentralSystemCallType.StatusNotification);

                // An Option left at its default adds no filter, and each set one narrows which
                // status notifications count toward numberLeft. With numberLeft 5 and only
                // connectorId 2 set, the five newest status notifications for connector 2 stay and
                // older ones for that connector are deleted. Other connectors are left untouched.
                if (isEventNotification.HasValue)
                {
                    cmd.Text += " AND isEventNotification = ?";
                    cmd.AddParameter(isEventNotification.Value);
                }

                if (hasErrorCode.HasValue)
                {
                    cmd.Text += " AND hasErrorCode = ?";
                    cmd.AddParameter(hasErrorCode.Value);
                }

                if (connectorId.HasValue)
                {
                    cmd.Text += " AND connectorId = ?";
                    cmd.AddParameter(connectorId.Value);
                }

                cmd.Text += " ORDER BY timestamp DESC LIMIT -1 OFFSET ?)";
                // Added last because the OFFSET placeholder comes after all filter placeholders.
                cmd.AddParameter(numberLeft);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public void TrimStartStopTransactions(int numberLeft)
        {
            const string query =
@"DELETE FROM unsentMessage
WHERE (centralSystemCallType = ? OR centralSystemCallType = ?) AND callId IN (
    SELECT callId
    FROM unsentMessage
    WHERE centralSystemCallType = ? OR centralSystemCallType = ?
    ORDER BY timestamp DESC LIMIT -1 OFFSET ?)";

            try
            {
                // Start and stop transactions are ranked together by timestamp, so numberLeft caps
                // their combined count. With 4 starts, 4 stops and numberLeft 5, the 3 oldest of
                // the 8 are deleted whatever their type.
                using var cmd = CreateCommand(query,
                    CentralSystemCallType.StartTransaction, CentralSystemCallType.StopTransaction,
                    CentralSystemCallType.StartTransaction, CentralSystemCallType.StopTransaction,
                    numberLeft);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public bool UpdateNumRetries(long callId, int numRetries)
        {
            const string query =
@"UPDATE unsentMessage SET
    numRetries = ?
WHERE callId = ?;
SELECT changes()";

            try
            {
                // Arguments follow placeholder order: numRetries for SET, then callId for WHERE.
                // The result is true only if a row with that callId existed.
                using var cmd = CreateCommand(query, numRetries, callId);
                var nRowsModified = (long)cmd.ExecuteScalar();
                return nRowsModified != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        private static SerializedCentralSystemCall ReadSerializedCentralSystemCall(SqlReader reader)
        {
            var result = new SerializedCentralSystemCall();
            // Reads in the SELECT column order used by Peek; changing one requires changing the
            // other.
            reader.Read(ref result.Type);
            reader.Read(out result.CallId);
            reader.Read(out result.ConnectorId);
            reader.Read(out result.ChargingSessionId);
            reader.Read(ref result.IsEventNotification);
            reader.Read(ref result.HasErrorCode);
            reader.Read(ref result.Timestamp);
            reader.Read(out result.NumRetries);
            reader.Read(out result.SerializedContent);
            return result;
        }
    }
}
