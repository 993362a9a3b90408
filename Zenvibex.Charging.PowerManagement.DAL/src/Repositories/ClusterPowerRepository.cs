/*
 * Stores and queries cluster power samples in the clusterPower table, which has the same column
 * layout as the energy-consumption table: timestamp, measurement location type, total and
 * per-phase values. Save appends samples, List reads them back by a half-open time window, and
 * DeleteOldSamples trims the table to its newest rows. Errors are reported through the base class
 * and then rethrown.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    internal class ClusterPowerRepository : RepositoryBase, IClusterPowerRepository
    {
        public ClusterPowerRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Deletes all but the numberLeft rows with the highest ROWID. With rows 1 to 6 and
        /// numberLeft 4, rows 2 and 1 are removed.
        /// </summary>
        public void DeleteOldSamples(int numberLeft)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "DELETE FROM clusterPower\n" +
                    "WHERE ROWID IN (SELECT ROWID FROM clusterPower ORDER BY ROWID DESC LIMIT -1 OFFSET ?)", numberLeft))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Includes samples at timestampFrom and excludes those at timestampTo, so back-to-back
        /// windows share no sample.
        /// </summary>
        public IList<ClusterPower> List(DateTime timestampFrom, DateTime timestampTo)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "SELECT\n" +
                    "    timestamp,\n" +
                    "    measurementLocationTypeId,\n" +
                    "    totalConsumption,\n" +
                    "    phaseL1Consumption,\n" +
                    "    phaseL2Consumption,\n" +
                    "    phaseL3Consumption\n" +
                    "FROM clusterPower\n" +
                    "WHERE timestamp >= ? AND timestamp < ?", timestampFrom, timestampTo))
                using (SqlReader reader = cmd.ExecuteReader())
                {
                    // A window with no samples yields an empty list, not null.
                    var result = new List<ClusterPower>();
                    while (reader.Read())
                    {
                        result.Add(ReadConsumption(reader));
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
        /// Power values go into the columns named totalConsumption and phaseL1 to phaseL3
        /// consumption, the same names the energy table uses. No id is returned to the caller.
        /// </summary>
        public void Save(ClusterPower sample)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "INSERT INTO clusterPower (\n" +
                    "    timestamp,\n" +
                    "    measurementLocationTypeId,\n" +
                    "    totalConsumption,\n" +
                    "    phaseL1Consumption,\n" +
                    "    phaseL2Consumption,\n" +
                    "    phaseL3Consumption)\n" +
                    "VALUES (?, ?, ?, ?, ?, ?);\n" +
                    "SELECT last_insert_rowid()",
                    sample.Timestamp,
                    sample.MeasurementLocation,
                    sample.Value.Total,
                    sample.Value.L1,
                    sample.Value.L2,
                    sample.Value.L3))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Positional reads must match the SELECT order in List, from timestamp through phase L3.
        /// </summary>
        private static ClusterPower ReadConsumption(SqlReader reader)
        {
            var result = new ClusterPower();
            reader.Read(ref result.Timestamp);
            reader.Read<MeasurementLocationType>(ref result.MeasurementLocation);
            reader.Read(ref result.Value.Total);
            reader.Read(ref result.Value.L1);
            reader.Read(ref result.Value.L2);
            reader.Read(ref result.Value.L3);
            return result;
        }


    }
}
