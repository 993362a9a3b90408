/*
 * Stores and reads cluster charging sessions in the clusterChargingSession table, using
 * positional-parameter commands from RepositoryBase. Inserts return the new row id. Reads map each
 * row through ReadClusterChargingSession in a fixed column order. DeleteOldSessions trims the
 * table to its newest rows by row id. Every method reports a database error to the base class and
 * then rethrows it.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    internal class ClusterChargingSessionRepository : RepositoryBase, IClusterChargingSessionRepository
    {
        public ClusterChargingSessionRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Keeps the numberLeft rows with the highest ROWID and deletes the rest. With rows 1 to 10
        /// and numberLeft 3, the subquery skips 10, 9 and 8, and LIMIT -1 (no limit in SQLite)
        /// picks 7 down to 1 for deletion; numberLeft 0 empties the table.
        /// </summary>
        public void DeleteOldSessions(int numberLeft)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "DELETE FROM clusterChargingSession\n" +
                    "WHERE ROWID IN (SELECT ROWID FROM clusterChargingSession ORDER BY ROWID DESC LIMIT -1 OFFSET ?)", numberLeft))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                // The bare throw keeps the original stack trace, so callers still have to handle
                // the failure after it has been reported.
                throw;
            }
        }

        public ClusterChargingSession? GetClusterChargingSession(long clusterChargingSessionId)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "SELECT\n" +
                    "    clusterChargingSessionId,\n" +
                    "    idTag,\n" +
                    "    chargingStartedTime,\n" +
                    "    chargingEndedTime,\n" +
                    "    plannedDepartureTime,\n" +
                    "    consumedEnergy\n" +
                    "FROM clusterChargingSession WHERE clusterChargingSessionId = ?", clusterChargingSessionId))
                using (var reader = cmd.ExecuteReader())
                {
                    // Only the first matching row is read; when nothing matches, the method
                    // returns null.
                    if (reader.Read())
                    {
                        return ReadClusterChargingSession(reader);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns every stored session in whatever order the database yields, and an empty list
        /// when the table is empty.
        /// </summary>
        public IList<ClusterChargingSession> ListChargingSessions()
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "SELECT\n" +
                    "    clusterChargingSessionId,\n" +
                    "    idTag,\n" +
                    "    chargingStartedTime,\n" +
                    "    chargingEndedTime,\n" +
                    "    plannedDepartureTime,\n" +
                    "    consumedEnergy\n" +
                    "FROM clusterChargingSession"))
                using (SqlReader reader = cmd.ExecuteReader())
                {
                    var result = new List<ClusterChargingSession>();
                    while (reader.Read())
                    {
                        result.Add(ReadClusterChargingSession(reader));
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Arguments bind to the ? placeholders by position, so adding a column means adding both
        /// its name and its argument at the matching place.
        /// </summary>
        public long SaveChargingSession(ClusterChargingSession session)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "INSERT INTO clusterChargingSession (\n" +
                    "    idTag,\n" +
                    "    chargingStartedTime,\n" +
                    "    chargingEndedTime,\n" +
                    "    plannedDepartureTime,\n" +
                    "    consumedEnergy\n" +
                    ") VALUES (?, ?, ?, ?, ?);\n" +
                    "SELECT last_insert_rowid()",
                    session.IdTag,
                    session.StartTime,
                    session.EndTime,
                    session.PlannedDepartureTime,
                    session.ConsumedEnergy))
                {
                    // The trailing SELECT last_insert_rowid() yields the generated id, which is
                    // written back into the session and also returned.
                    return session.ClusterChargingSessionId = (long)cmd.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Each Read call moves to the next column, so these calls must follow the column order of
        /// the SELECT lists in both query methods.
        /// </summary>
        private ClusterChargingSession ReadClusterChargingSession(SqlReader reader)
        {
            var result = new ClusterChargingSession();
            reader.Read(ref result.ClusterChargingSessionId);
            reader.Read(ref result.IdTag);
            reader.Read(ref result.StartTime);
            reader.Read(ref result.EndTime);
            reader.Read(ref result.PlannedDepartureTime);
            reader.Read(ref result.ConsumedEnergy);
            return result;
        }
    }
}
