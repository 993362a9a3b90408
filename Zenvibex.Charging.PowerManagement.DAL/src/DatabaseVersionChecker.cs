/*
 * Brings the power-management database up to version 2. It reads the stored version, counting a
 * missing version table as 0, and runs each conversion step from that index to the end of the
 * conversion list. Both steps shown delete the database file. Any failure is logged and not thrown
 * to the caller.
 */
using Zenvibex.Charging.PowerManagement.DAL.Repositories;
using Zenvibex.Charging.Common.Logging;
using System;
using System.IO;
using System.Linq;

namespace Zenvibex.Charging.PowerManagement.DAL
{
    internal class DatabaseVersionChecker : IDatabaseVersionChecker
    {
        private readonly IVersionRepository _versionRepository;
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public DatabaseVersionChecker(IVersionRepository versionRepository)
        {
            _versionRepository = versionRepository;
        }

        public void UpgradeIfNeeded()
        {
            try
            {
                var databaseVersion = _versionRepository.TableExists() ? _versionRepository.Get() : 0;
                if (databaseVersion < 2)
                {
                    var conversions = GetConversions();
                    if (2 > conversions.Length)
                    {
                        throw new NotImplementedException($"Only {conversions.Length} conversions were found, but desired database version is 10!");
                    }
                    // The loop index is also the starting version: stored version 1 skips
                    // ConvertFrom0To1 and runs only ConvertFrom1To2, while version 0 runs both.
                    for (int i = databaseVersion; i < conversions.Length; i++)
                    {
                        conversions[i]();
                    }
                }
            }
            catch (Exception ex)
            {
                // Swallowing the exception here means the caller carries on as if the upgrade had
                // finished.
                _log.Error(ex, "Database conversion failed");
            }
        }


        private Action[] GetConversions()
        {
            // Order matters here, since entry i must convert from version i to version i + 1.
            return new Action[] { ConvertFrom0To1, ConvertFrom1To2 };
        }

        private void ConvertFrom0To1()
        {
            _log.Info("Converting database from version 0 to 1...");
            try
            {
                // File.Delete does not throw when the file is already gone, so a later step still
                // completes after an earlier step has deleted the file.
                File.Delete("state/zenvibex/PowerManagement.db");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Transferring operator list from database to file");
            }
        }

        private void ConvertFrom1To2()
        {
            _log.Info("Converting database from version 1 to 2...");
            try
            {
                File.Delete("state/zenvibex/PowerManagement.db");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Transferring operator list from database to file");
            }
        }
    }
}
