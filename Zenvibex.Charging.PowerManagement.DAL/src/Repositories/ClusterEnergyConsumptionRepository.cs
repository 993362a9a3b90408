/*
 * Records and queries cluster energy-consumption samples in the clusterEnergyConsumption table.
 * Each sample holds a timestamp, a measurement location type, a total and per-phase values. List
 * and AggregateTotalConsumption select by a half-open time window, Save appends one row, and
 * DeleteOldConsumptions trims the table to its newest rows by row id. Errors are reported through
 * the base class and then rethrown.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    internal class ClusterEnergyConsumptionRepository : RepositoryBase, IClusterEnergyConsumptionRepository
    {
        public ClusterEnergyConsumptionRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Keeps the numberLeft rows with the highest ROWID. With 5 rows and numberLeft 2, rows 3,
        /// 2 and 1 are deleted.
        /// </summary>
        public void DeleteOldConsumptions(int numberLeft)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "DELETE FROM clusterEnergyConsumption\n" +
                    "WHERE ROWID IN (SELECT ROWID FROM clusterEnergyConsumption ORDER BY ROWID DESC LIMIT -1 OFFSET ?)", numberLeft))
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
        /// The window includes timestampFrom and excludes timestampTo, so back-to-back windows such
        /// as 10:00 to 11:00 and 11:00 to 12:00 never count a sample twice. Samples of every
        /// location type are returned.
        /// </summary>
        public IList<ClusterEnergyConsumption> List(DateTime timestampFrom, DateTime timestampTo)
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
                    "FROM clusterEnergyConsumption\n" +
                    "WHERE timestamp >= ? AND timestamp < ?", timestampFrom, timestampTo))
                using (SqlReader reader = cmd.ExecuteReader())
                {
                    var result = new List<ClusterEnergyConsumption>();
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
        /// Sums totalConsumption for one location type over the same half-open window. Only
        /// Value.Total is filled, so the phase values keep their defaults.
        /// </summary>
        public ClusterEnergyConsumption AggregateTotalConsumption(DateTime timestampFrom, DateTime timestampTo, MeasurementLocationType type)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "SELECT sum(totalConsumption)\n" +
                    "FROM clusterEnergyConsumption\n" +
                    "WHERE measurementLocationTypeId = ? AND timestamp >= ? AND timestamp < ?", type, timestampFrom, timestampTo))
                using (SqlReader reader = cmd.ExecuteReader())
                {
                    // The result is created before any row is read, so the method returns a zeroed
                    // ClusterEnergyConsumption, never null.
                    var result = new ClusterEnergyConsumption();
                    if (reader.Read())
                    {
                        float? total = null;

                        reader.Read(ref total);
                        // SQL SUM yields NULL when no row matches, and that becomes 0 here, so an
                        // empty window gives a total of 0 rather than an error.
                        result.Value.Total = total ?? 0;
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
        /// Inserts one row and returns nothing, so callers get no row id back.
        /// </summary>
        public void Save(ClusterEnergyConsumption consumption)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "INSERT INTO clusterEnergyConsumption (\n" +
                    "    timestamp,\n" +
                    "    measurementLocationTypeId,\n" +
                    "    totalConsumption,\n" +
                    "    phaseL1Consumption,\n" +
                    "    phaseL2Consumption,\n" +
                    "    phaseL3Consumption)\n" +
                    "VALUES (?, ?, ?, ?, ?, ?);\n" +
                    "SELECT last_insert_rowid()",
                    consumption.Timestamp,
                    consumption.MeasurementLocation,
                    consumption.Value.Total,
                    consumption.Value.L1,
                    consumption.Value.L2,
                    consumption.Value.L3))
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
        /// Reads are positional and must follow the SELECT order in List; the location column is
        /// read as the MeasurementLocationType enum.
        /// </summary>
        private static ClusterEnergyConsumption ReadConsumption(SqlReader reader)
        {
            var result = new ClusterEnergyConsumption();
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
