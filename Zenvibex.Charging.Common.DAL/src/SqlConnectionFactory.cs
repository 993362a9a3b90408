using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.DAL
{
    /// <summary>
    /// Opens the working database, or rebuilds it from the embedded init script when it is missing
    /// or corrupt.
    /// </summary>
    internal static class SqlConnectionFactory
    {
        /// <summary>
        /// Milliseconds to wait on a locked database before failing.
        /// </summary>
        private const int BusyTimeout = 10000;

        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly object _createDbLock = new object();

        private static bool IsCorrupt(Exception ex)
        {
            var sqliteException = ex as SQLiteException;
            if (sqliteException == null)
            {
                return false;
            }
            var primaryCode = (SQLiteErrorCode)((int)sqliteException.ResultCode & 0xFF);
            return primaryCode == SQLiteErrorCode.Corrupt || primaryCode == SQLiteErrorCode.NotADb;
        }

        internal static SQLiteConnection CreateConnection(DatabaseSettings settings)
        {
            string connectString = "Data Source=" + settings.Path;
            // FailIfMissing stops SQLite from silently creating an empty database file, so a
            // missing file goes down the rebuild path.
            string connectStringFailIfMissing = connectString + "; FailIfMissing=True";

            // Let's make sure that if a database is replaced something (this case: _createDbLock) prevents us from trying to live 
            // read from it while it is still being written into before trying to create new file and from there initializing it
            lock (_createDbLock)
            {
                // Attempt to read existing working database
                try
                {
                    if (!File.Exists(settings.Path))
                    {
                        // Sends a missing file into the rebuild branch below.
                        throw new FileNotFoundException();
                    }
                    var connection = new SQLiteConnection(connectStringFailIfMissing) { BusyTimeout = BusyTimeout };
                    connection.Open();
                    return connection;
                }
                catch (Exception openException)
                {
                    _log.Warn("Cannot open working database from {0}", settings.Path);
                    if (File.Exists(settings.Path) && !IsCorrupt(openException))
                    {
                        throw new SqlConnectionException("Cannot open working database " + settings.Path, openException);
                    }

                    // Attempt to replace existing working database with initial working database
                    try
                    {
                        // Create folder
                        try
                        {
                            string folder = Path.GetDirectoryName(settings.Path);
                            if (folder != null)
                            {
                                Directory.CreateDirectory(folder);
                            }
                        }
                        catch
                        {
                            // ignored
                        }

                        // Rename the broken file
                        if (File.Exists(settings.Path))
                        {
                            // Keeps the unreadable file for diagnosis. If a ".broken" file already
                            // exists, a unique suffix is added; if the move fails, the rebuild stops.
                            string brokenPath = settings.Path + ".broken";
                            if (File.Exists(brokenPath))
                            {
                                brokenPath += "." + DateTime.Now.Ticks;
                            }
                            File.Move(settings.Path, brokenPath);
                        }

                        // RemoveFile - just in case
                        try
                        {
                            File.Delete(settings.Path);
                        }
                        catch
                        {
                            // ignored
                        }

                        // Read init script
                        string initScript;
                        try
                        {
                            // The resource name is looked up in this assembly. If the name is
                            // unknown, the stream is null and StreamReader throws, which lands in
                            // the catch below.
                            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(settings.InitScript))
                            using (var reader = new StreamReader(stream))
                            {
                                initScript = reader.ReadToEnd();
                            }
                        }
                        catch (Exception ex)
                        {
                            var errorMessage = "Cannot read database init script " + settings.InitScript + " (embedded resource)";
                            _log.Error(ex, errorMessage);
                            throw new SqlConnectionException(errorMessage, ex);
                        }

                        // Create new database
                        var connection = new SQLiteConnection(connectString) { BusyTimeout = BusyTimeout };
                        connection.Open();
                        try
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.CommandText = initScript;
                                // The script gets exactly one positional parameter, the database
                                // version.
                                var parameter = command.CreateParameter();
                                parameter.Value = settings.DatabaseVersion;
                                command.Parameters.Add(parameter);
                                command.ExecuteNonQuery();
                                _log.Info("Created new database using init script {0}", settings.InitScript);
                                return connection;
                            }
                        }
                        catch (Exception ex)
                        {
                            var errorMessage = "Database init script " + settings.InitScript + " failed";
                            _log.Error(ex, errorMessage);
                            // If the script fails, the connection is left open and the new file
                            // stays, so the next attempt opens it as an existing database.
                            throw new SqlConnectionException(errorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Failed to initialise database");
                        // Every rebuild failure, including the two above, reaches the caller
                        // wrapped a second time in this exception.
                        throw new SqlConnectionException("Failed to initialise database", ex);
                    }
                }
            }
        }
    }
}
