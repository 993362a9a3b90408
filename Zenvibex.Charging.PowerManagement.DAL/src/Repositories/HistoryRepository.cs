/*
 * Keeps three lists in one row of the history table: two lists of Phase3 and one of Load, each
 * stored as JSON text. Save writes the lists with REPLACE under the fixed id 1, so only one row is
 * ever kept and each save overwrites the last. Get reads that row back and copies the values into
 * lists the caller supplies. Any failure in either method is passed to ReportDatabaseError and
 * then rethrown.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;


namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    internal class HistoryRepository : RepositoryBase, IHistoryRepository
    {
        public HistoryRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter) :
            base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Fills the caller's lists in place. Each list's Count sets how many elements are copied,
        /// so a stored array shorter than the list throws IndexOutOfRangeException, which is
        /// reported and rethrown. When the table has no row, the lists are left unchanged.
        /// </summary>
        public void Get(IList<Phase3> consumptions, IList<Phase3> productions, IList<Load> loads)
        {
            try
            {
                using SqlCommand command = CreateCommand("SELECT\n" +
                    "    consumption,\n" +
                    "    production,\n" +
                    "    load\n" +
                    "FROM history");
                using SqlReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    string consumptionString;
                    string productionString;
                    string loadString;
                    // The values are read in the same order as the columns in the SELECT, so the
                    // two must change together.
                    reader.Read(out consumptionString);
                    reader.Read(out productionString);
                    reader.Read(out loadString);
                    Phase3[] consumptionsArray =
                        JsonHelper.Deserialize<Phase3[]>(consumptionString);
                    Phase3[] productionsArray =
                        JsonHelper.Deserialize<Phase3[]>(productionString);
                    Load[] loadsArray =
                        JsonHelper.Deserialize<Load[]>(loadString);
                    // Only as many elements are copied as the caller's list already holds. Stored
                    // elements past that count are dropped.
                    for (int i = 0; i < consumptions.Count; i++)
                    {
                        consumptions[i] = consumptionsArray[i];
                    }
                    for (int i = 0; i < productions.Count; i++)
                    {
                        productions[i] = productionsArray[i];
                    }
                    for (int i = 0; i < loads.Count; i++)
                    {
                        loads[i] = loadsArray[i];
                    }
                }
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                throw;
            }
        }

        /// <summary>
        /// The fixed id 1 lets REPLACE overwrite the single row that Get reads. The three JSON
        /// strings bind in order to the three ? placeholders.
        /// </summary>
        public void Save(IList<Phase3> consumptions, IList<Phase3> productions, IList<Load> loads)
        {
            try
            {
                using SqlCommand command = CreateCommand("REPLACE INTO history (\n" +
                    "    id,\n" +
                    "    consumption,\n" +
                    "    production,\n" +
                    "    load\n" +
                    ") VALUES (1, ?, ?, ?)",
                    JsonHelper.Serialize(consumptions), 
                    JsonHelper.Serialize(productions), 
                    JsonHelper.Serialize(loads));
                command.ExecuteScalar();
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                throw;
            }
        }
    }
}
