/*
 * Base for repositories: it holds the database settings and the error reporter, creates SqlCommand
 * objects bound to them, and handles exceptions raised while using the database. Subclasses build
 * commands through CreateCommand and pass caught exceptions to ReportDatabaseError. For severe
 * SQLite errors, ReportDatabaseError moves the database file aside, so the next connection
 * rebuilds the database from the init script.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.DAL
{
    public class RepositoryBase
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Passed unchanged to each command; its Path is also the file that ReportDatabaseError
        /// renames.
        /// </summary>
        protected readonly DatabaseSettings Settings;

        /// <summary>
        /// Used to queue database errors
        /// </summary>
        protected readonly IGenericDiagnosticEventReporter DbErrorReporter;

        protected RepositoryBase(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
        {
            Settings = settings;
            DbErrorReporter = dbErrorReporter;
        }

        protected SqlCommand CreateCommand(string statement, params object[] args)
        {
            return new SqlCommand(Settings, DbErrorReporter, statement, args);
        }

        protected void ReportDatabaseError(Exception ex)
        {
            if (ex is SQLiteException sqLiteEx)
            {
                _log.Error(ex, "SqlLite exception. ErrorCode: {0} ResultCode: {1}", sqLiteEx.ErrorCode, sqLiteEx.ResultCode);

                // Only these codes take the file out of use; other codes, such as busy or locked,
                // leave it in place.
                switch (sqLiteEx.ErrorCode)
                {
                    case (int)SQLiteErrorCode.Error:
                    case (int)SQLiteErrorCode.Internal:
                    case (int)SQLiteErrorCode.IoErr:
                    case (int)SQLiteErrorCode.Corrupt:
                    case (int)SQLiteErrorCode.Schema:
                    case (int)SQLiteErrorCode.Mismatch:
                    case (int)SQLiteErrorCode.NotADb:
                        // Renaming the file to Path + ".broken" means the next
                        // SqlConnectionFactory.CreateConnection finds no file and creates a fresh
                        // database. Any failure of the report or the move is swallowed, so
                        // handling of the original exception continues.
                        try
                        {
                            DbErrorReporter.EnqueueOtherEvent(EventTypeEnum.DatabaseError, "Critical database error: " + ex.Message);
                            File.Move(Settings.Path, Settings.Path + ".broken");
                        }
                        catch
                        {
                            // ignored
                        }

                        break;
                }
            }
            else
            {
                _log.Error(ex, "Database repository error");
            }
            DbErrorReporter?.EnqueueOtherEvent(EventTypeEnum.DatabaseError, $"");
        }

    }
}
