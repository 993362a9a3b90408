/*
 * Stores per-connector power samples in the power table and reads them back. SavePower inserts one
 * sample, ListPower returns samples filtered by an optional time window and connector in ascending
 * timestamp order, and DeleteOld trims the table down to its newest rows. Each query failure is
 * reported through the base class error reporter and then rethrown. The factory returns the
 * instance set by SetForTest until Reset clears it; otherwise it builds a repository from the
 * database settings and the diagnostic event queue.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class PowerRepositoryFactory
    {
        /// <summary>
        /// Shared static slot; while it is set, Create hands out this object instead of a new
        /// database-backed repository.
        /// </summary>
        private static IPowerRepository _testInstance;

        public static IPowerRepository Create()
        {
            if (_testInstance != null)
                return _testInstance;

            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new PowerRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }

        public static void SetForTest(IPowerRepository testInstance)
        {
            _testInstance = testInstance;
        }

        public static void Reset()
        {
            _testInstance = null;
        }
    }


    internal class PowerRepository : RepositoryBase, IPowerRepository
    {
        public PowerRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter) :
            base(settings, dbErrorReporter)
        {
        }

        public void DeleteOld(int numberLeft)
        {
            // Keeps the numberLeft rows with the highest ROWID and deletes the rest. The inner
            // query sorts newest first and skips numberLeft rows, and SQLite's LIMIT -1 lets it
            // return every row after that. With 10 rows and numberLeft 3, the 7 lowest ROWIDs are
            // deleted; numberLeft 0 empties the table.
            const string query =
@"DELETE FROM power
WHERE ROWID IN (SELECT ROWID FROM power ORDER BY ROWID DESC LIMIT -1 OFFSET ?)";

            try
            {
                using var cmd = CreateCommand(query, numberLeft);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public IList<ConnectorPower> ListPower(DateTime? startTime = null, DateTime? endTime = null, int? connectorId = null)
        {
            const string query =
@"SELECT
    timestamp,
    totalPower,
    phaseL1Power,
    phaseL2Power,
    phaseL3Power,
    connectorId
FROM power";

            try
            {
                using var cmd = CreateCommand(query);
                // Starts as WHERE and turns into AND after the first filter is added. With only
                // endTime and connectorId set, the text becomes WHERE timestamp <= ? AND
                // connectorId = ?, and the parameters are added in the same order as the
                // placeholders.
                var separator = " WHERE ";

                if (startTime != null)
                {
                    cmd.Text += $"{separator}timestamp >= ?";
                    cmd.AddParameter(startTime.Value);
                    separator = " AND ";
                }

                if (endTime != null)
                {
                    cmd.Text += $"{separator}timestamp <= ?";
                    cmd.AddParameter(endTime.Value);
                    separator = " AND ";
                }

                if (connectorId != null)
                {
                    cmd.Text += $"{separator}connectorId = ?";
                    cmd.AddParameter(connectorId.Value);
                    separator = " AND ";
                }

                // Appended after every filter so the ORDER BY lands after the WHERE clause.
                cmd.Text += " ORDER BY timestamp ASC";

                using var reader = cmd.ExecuteReader();
                var result = new List<ConnectorPower>();
                while (reader.Read())
                    result.Add(ReadPower(reader));

                return result;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public void SavePower(ConnectorPower sample)
        {
            const string query =
@"INSERT INTO power (
    timestamp,
    totalPower,
    phaseL1Power,
    phaseL2Power,
    phaseL3Power,
    connectorId)
VALUES (?, ?, ?, ?, ?, ?)";

            try
            {
                using var cmd = CreateCommand(query, sample.Timestamp, sample.Power.Total, sample.Power.L1, sample.Power.L2, sample.Power.L3, sample.ConnectorId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        private static ConnectorPower ReadPower(SqlReader reader)
        {
            var result = new ConnectorPower();

            // Fields are read in the column order of the SELECT in ListPower, so the two must
            // change together.
            reader.Read(ref result.Timestamp);
            reader.Read(ref result.Power.Total);
            reader.Read(ref result.Power.L1);
            reader.Read(ref result.Power.L2);
            reader.Read(ref result.Power.L3);
            reader.Read(out result.ConnectorId);

            return result;
        }
    }
}
