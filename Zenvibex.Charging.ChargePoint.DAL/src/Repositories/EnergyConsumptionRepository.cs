/*
 * Saves energy consumption samples, lists them with optional filters, and trims the table down to
 * its newest rows. ListConsumptions builds its WHERE clause from the filters that are given,
 * adding each positional parameter right after its placeholder so the values bind in order. Every
 * database call reports its exception to the diagnostic event queue, then rethrows it. The factory
 * creates a new repository on each call.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class EnergyConsumptionRepositoryFactory
    {
        public static IEnergyConsumptionRepository Create()
        {
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new EnergyConsumptionRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }
    }

    internal class EnergyConsumptionRepository : RepositoryBase, IEnergyConsumptionRepository
    {
        public EnergyConsumptionRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Keeps the numberLeft rows with the highest ROWID, the most recently inserted.
        /// </summary>
        public void DeleteOldConsumptions(int numberLeft)
        {
            try
            {
                // The subquery lists ROWIDs newest first and skips the first numberLeft of them;
                // in SQLite, LIMIT -1 means no limit, so every older row is deleted. For example,
                // with 1000 rows and numberLeft 800, the 200 lowest ROWIDs go, and a numberLeft of
                // 0 empties the table.
                using var cmd = CreateCommand(@"DELETE FROM energyConsumption
WHERE ROWID IN (SELECT ROWID FROM energyConsumption ORDER BY ROWID DESC LIMIT -1 OFFSET ?)", numberLeft);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public IList<EnergyConsumption> ListConsumptions(DateTime? startTime = null, DateTime? endTime = null, int? connectorId = null, long? chargingSessionId = null)
        {
            try
            {
                using var cmd = CreateCommand(@"SELECT
    timestamp,
    totalConsumption,
    phaseL1Consumption,
    phaseL2Consumption,
    phaseL3Consumption,
    chargingSessionId,
    connectorId
FROM energyConsumption");
                // The first filter added opens the clause with WHERE and every later one joins
                // with AND. For example, a startTime with a connectorId gives " WHERE timestamp >=
                // ? AND connectorId = ?".
                var separator = " WHERE ";
                if (startTime != null) { cmd.Text += $"{separator}timestamp >= ?"; cmd.AddParameter(startTime.Value); separator = " AND "; }
                if (endTime != null) { cmd.Text += $"{separator}timestamp <= ?"; cmd.AddParameter(endTime.Value); separator = " AND "; }
                if (connectorId != null) { cmd.Text += $"{separator}connectorId = ?"; cmd.AddParameter(connectorId.Value); separator = " AND "; }
                // The last possible filter, so the separator needs no update after it.
                if (chargingSessionId != null) { cmd.Text += $"{separator}chargingSessionId = ?"; cmd.AddParameter(chargingSessionId.Value); }
                // Appended after every filter, so the result runs from oldest to newest; both time
                // bounds are inclusive.
                cmd.Text += " ORDER BY timestamp ASC";

                using var reader = cmd.ExecuteReader();
                var result = new List<EnergyConsumption>();
                while (reader.Read())
                {
                    // The reads follow the column order of the SELECT above.
                    var o = new EnergyConsumption();
                    reader.Read(out o.Timestamp);
                    reader.Read(out o.TotalConsumption);
                    reader.Read(out o.PhaseL1Consumption);
                    reader.Read(out o.PhaseL2Consumption);
                    reader.Read(out o.PhaseL3Consumption);
                    reader.Read(out o.ChargingSessionId);
                    reader.Read(out o.ConnectorId);
                    result.Add(o);
                }
                return result;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public void SaveConsumptionSample(EnergyConsumption sample)
        {
            try
            {
                // The values are given in the order of the column list, one for each placeholder.
                using var cmd = CreateCommand(@"INSERT INTO energyConsumption (
    timestamp,
    totalConsumption,
    phaseL1Consumption,
    phaseL2Consumption,
    phaseL3Consumption,
    chargingSessionId,
    connectorId)
VALUES (?, ?, ?, ?, ?, ?, ?)", sample.Timestamp, sample.TotalConsumption, sample.PhaseL1Consumption, sample.PhaseL2Consumption,
                    sample.PhaseL3Consumption, sample.ChargingSessionId, sample.ConnectorId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }
    }
}
