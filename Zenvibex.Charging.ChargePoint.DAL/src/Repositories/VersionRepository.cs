/*
 * Tracks one schema version number in a single-row version table of the SQLite database.
 * TableExists and Get report errors but swallow them, returning false or 0, so an unreadable
 * database looks unversioned; Set and CreateVersionTable rethrow. Only row id 1 is ever written,
 * so Set overwrites that row rather than adding one.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using System;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public class VersionRepository : RepositoryBase, IVersionRepository
    {
        public VersionRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        public bool TableExists()
        {
            try
            {
                // sqlite_master lists the database's schema objects, so any row returned means the
                // table exists.
                using (var c = CreateCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='version'"))
                using (var r = c.ExecuteReader())
                    return r.Read();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                return false;
            }
        }

        public int Get()
        {
            try
            {
                using (var c = CreateCommand("SELECT version FROM version"))
                using (var r = c.ExecuteReader())
                {
                    if (r.Read())
                    {
                        r.Read(out int version);
                        return version;
                    }

                    // An empty table also gives 0, the same as an error.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                return 0;
            }
        }

        public void Set(int version)
        {
            try
            {
                // REPLACE on id 1 inserts the row if it is absent and overwrites it otherwise.
                using (var c = CreateCommand("REPLACE INTO version VALUES(1, ?)", version))
                    c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public void CreateVersionTable(int version)
        {
            try
            {
                // Creates the table and its first row in one batch inside BEGIN and COMMIT.
                // Calling this when the table already exists fails on CREATE TABLE, and the
                // exception is rethrown.
                string cmd = @"BEGIN TRANSACTION;
CREATE TABLE version (
	`id`	INTEGER PRIMARY KEY,
	`version`	INTEGER NOT NULL
);
INSERT INTO version VALUES (1, ?);
COMMIT;";

                using (var c = CreateCommand(cmd, version))
                    c.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }
    }
}
