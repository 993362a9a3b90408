/*
 * Stores advertisements in the commercial table through SQLite commands and reads them back. Every
 * select starts from SelectColumns, which already filters out soft-deleted rows, so every read
 * skips deleted rows and added conditions must begin with AND. Each database call reports its
 * exception to the diagnostic event queue given by the factory, then rethrows it.
 * GetRandomCommercialImage loads the LCD rows and applies the time window and week-day checks in
 * memory before picking one at random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class CommercialRepositoryFactory
    {
        public static ICommercialRepository Create()
        {
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new CommercialRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }
    }

    /// <summary>
    /// Advertisements in the commercial table; deleting is a soft delete, and deleted rows are
    /// never listed.
    /// </summary>
    internal class CommercialRepository : RepositoryBase, ICommercialRepository
    {
        /// <summary>
        /// A single generator shared by every instance, which is why the pick at the end of
        /// GetRandomCommercialImage takes a lock on it.
        /// </summary>
        private static readonly Random _random = new Random();

        /// <summary>
        /// The column order here must match the order of the reads in ReadCommercial; the trailing
        /// deleted = 0 means any filter appended to it starts with " AND ".
        /// </summary>
        private const string SelectColumns = @"SELECT
    commercialId,
    onLcd,
    onWeb,
    image,
    fromTime,
    toTime,
    weekDays
FROM commercial WHERE deleted = 0";

        public CommercialRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Picks one of the images shown on the LCD whose time window and week days hold the
        /// local time now; null when there is none.
        /// </summary>
        public string GetRandomCommercialImage()
        {
            // Read once, so the time of day and the week day checked below come from the same
            // local instant.
            var now = DateTime.Now;
            // FromTime is inclusive and ToTime exclusive, so a window whose FromTime is not
            // earlier than ToTime matches no time. WeekDays is a bit mask indexed by DayOfWeek,
            // with Sunday as bit 0; for example, 62 sets bits 1 to 5 and matches Monday to Friday
            // only.
            var candidates = List(" AND onLcd = 1")
                .Where(c => c.FromTime <= now.TimeOfDay && now.TimeOfDay < c.ToTime && (c.WeekDays & (1 << (int)now.DayOfWeek)) != 0)
                .ToList();
            if (candidates.Count == 0)
                return null;

            // Random instances are not thread-safe, and this one is static, so calls from several
            // threads must not overlap.
            lock (_random)
            {
                return candidates[_random.Next(candidates.Count)].Image;
            }
        }

        /// <summary>
        /// A soft delete: the row stays, flagged and stamped. changes() returns the number of rows
        /// the UPDATE touched, so the result is false for an unknown id or for a row that is
        /// already deleted.
        /// </summary>
        public bool DeleteCommercial(long commercialId, long? deletedByOperatorId = null)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE commercial SET
    deletedTime = datetime(),
    deletedByOperatorId = ?,
    deleted = 1
WHERE commercialId = ? AND deleted = 0;
SELECT changes()", deletedByOperatorId, commercialId))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Returns null both for an id that does not exist and for a soft-deleted row.
        /// </summary>
        public CommercialData GetCommercial(long commercialId)
        {
            try
            {
                using (var c = CreateCommand(SelectColumns + " AND commercialId = ?", commercialId))
                using (var r = c.ExecuteReader())
                    return r.Read() ? ReadCommercial(r) : null;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// No ORDER BY is added, so the rows come back in whatever order SQLite returns them.
        /// </summary>
        public IList<CommercialData> ListCommercials()
        {
            return List("");
        }

        /// <summary>
        /// Always inserts a new row, whatever CommercialId holds. It then writes the new id from
        /// last_insert_rowid() back into the passed object, as well as returning it.
        /// </summary>
        public long SaveCommercial(CommercialData commercial)
        {
            try
            {
                using (var c = CreateCommand(@"INSERT INTO commercial (
    onLcd,
    onWeb,
    image,
    fromTime,
    toTime,
    weekDays,
    insertedTime)
VALUES (?, ?, ?, ?, ?, ?, datetime());
SELECT last_insert_rowid()", commercial.OnLcd, commercial.OnWeb, commercial.Image, commercial.FromTime, commercial.ToTime, commercial.WeekDays))
                    return commercial.CommercialId = (long)c.ExecuteScalar();
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Returns false when no undeleted row has the id, so the caller saves it as new.
        /// </summary>
        public bool UpdateCommercial(CommercialData commercial)
        {
            try
            {
                // The parameters follow the placeholder order, with the id last for the WHERE.
                // insertedTime and the delete columns are left unchanged.
                using (var c = CreateCommand(@"UPDATE commercial SET
    onLcd = ?,
    onWeb = ?,
    image = ?,
    fromTime = ?,
    toTime = ?,
    weekDays = ?
WHERE commercialId = ? AND deleted = 0;
SELECT changes()", commercial.OnLcd, commercial.OnWeb, commercial.Image, commercial.FromTime, commercial.ToTime, commercial.WeekDays, commercial.CommercialId))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// filter is appended after deleted = 0, so it must be empty or begin with " AND ".
        /// </summary>
        private IList<CommercialData> List(string filter)
        {
            try
            {
                using (var c = CreateCommand(SelectColumns + filter))
                using (var r = c.ExecuteReader())
                {
                    var result = new List<CommercialData>();
                    while (r.Read())
                        result.Add(ReadCommercial(r));
                    return result;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Reads the columns one after another, in SelectColumns order.
        /// </summary>
        private static CommercialData ReadCommercial(SqlReader reader)
        {
            var o = new CommercialData();
            reader.Read(out o.CommercialId);
            reader.Read(out o.OnLcd);
            reader.Read(out o.OnWeb);
            reader.Read(out o.Image);
            reader.Read(out o.FromTime);
            reader.Read(out o.ToTime);
            reader.Read(out o.WeekDays);
            return o;
        }
    }
}
