/*
 * Reads and writes an integer version held in row 1 of a table named version, in an SQLite
 * database whose sqlite_master catalog TableExists queries. CreateVersionTable creates that table
 * and inserts row 1, and Get and Set then query it directly, so the table has to exist before
 * either is called. Every failure is reported through ReportDatabaseError and rethrown.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public class VersionRepository : RepositoryBase, IVersionRepository
    {
        public VersionRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter) :
            base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Returns true when the catalog query yields a row, meaning a table named version exists.
        /// </summary>
        public bool TableExists()
        {
            try
            {
                using SqlCommand command = CreateCommand(
                    "SELECT name FROM sqlite_master WHERE type='table' AND name='version'");
                using SqlReader reader = command.ExecuteReader();
                return reader.Read();
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                // A query failure is rethrown, so an unreadable database is not taken for version 0
                // and deleted.
                throw;
            }
        }

        /// <summary>
        /// Returns 0 when no row exists; a query failure is rethrown.
        /// </summary>
        public int Get()
        {
            try
            {
                using SqlCommand command = CreateCommand("SELECT version FROM version");
                using SqlReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    reader.Read(out int version);
                    return version;
                }
                return 0;
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                throw;
            }
        }

        /// <summary>
        /// Row id 1 matches the row CreateVersionTable inserts, so REPLACE overwrites it in place
        /// instead of adding a second row.
        /// </summary>
        public void Set(int version)
        {
            try
            {
                using SqlCommand command = CreateCommand("REPLACE INTO version VALUES(1, ?)", version);
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                throw;
            }
        }

        public void CreateVersionTable(int version)
        {
            try
            {
                // BEGIN and COMMIT group the create and the insert, and the single ? binds the
                // version to the INSERT. Running this when the table already exists makes CREATE
                // TABLE fail, and that error is reported and rethrown.
                string createVersionTable = "BEGIN TRANSACTION;\n" +
                    "CREATE TABLE version (\n" +
                    "    `id` INTEGER PRIMARY KEY,\n" +
                    "    `version` INTEGER NOT NULL\n" +
                    ");\n" +
                    "INSERT INTO version VALUES (1, ?);\n" +
                    "COMMIT;";
                using SqlCommand command = CreateCommand(createVersionTable, version);
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                throw;
            }
        }
    }
}
