/*
 * Keeps fixed energy tariffs. Each tariff is valid over a month-day range, a weekday range and a
 * time-of-day range, and any of these ranges wraps around when its start is greater than its end.
 * Dates are packed as month << 8 | day on write and unpacked in ReadTariff. SaveTariff and
 * UpdateTariff write only when no other stored tariff overlaps the new one in all three ranges at
 * once. They signal a refused write through their return value, not an exception.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    internal class FixedEnergyTariffRepository : RepositoryBase, IFixedEnergyTariffRepository
    {
        public FixedEnergyTariffRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// The trailing SELECT changes() gives the number of rows the DELETE removed, so false
        /// means no tariff had that id.
        /// </summary>
        public bool DeleteTariff(long fixedEnergyTariffId)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "DELETE FROM fixedEnergyTariff\n" +
                    "WHERE fixedEnergyTariffId = ?;\n" +
                    "SELECT changes()", fixedEnergyTariffId))
                {
                    return (long)cmd.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the first matching row, or null when no tariff has the id.
        /// </summary>
        public FixedEnergyTariff? GetTariff(long fixedEnergyTariffId)
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "SELECT\n" +
                    "    fixedEnergyTariffId,\n" +
                    "    title,\n" +
                    "    priority,\n" +
                    "    consumedEnergyPrice,\n" +
                    "    producedEnergyPrice,\n" +
                    "    dateFrom,\n" +
                    "    dateTo,\n" +
                    "    weekDayFrom,\n" +
                    "    weekDayTo,\n" +
                    "    dayTimeFrom,\n" +
                    "    dayTimeTo\n" +
                    "FROM fixedEnergyTariff WHERE fixedEnergyTariffId = ?", fixedEnergyTariffId))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return ReadTariff(reader);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns all tariffs in database order, and an empty list when none are stored.
        /// </summary>
        public IList<FixedEnergyTariff> ListTariffs()
        {
            try
            {
                using (SqlCommand cmd = CreateCommand(
                    "SELECT\n" +
                    "    fixedEnergyTariffId,\n" +
                    "    title,\n" +
                    "    priority,\n" +
                    "    consumedEnergyPrice,\n" +
                    "    producedEnergyPrice,\n" +
                    "    dateFrom,\n" +
                    "    dateTo,\n" +
                    "    weekDayFrom,\n" +
                    "    weekDayTo,\n" +
                    "    dayTimeFrom,\n" +
                    "    dayTimeTo\n" +
                    "FROM fixedEnergyTariff"))
                using (SqlReader reader = cmd.ExecuteReader())
                {
                    var result = new List<FixedEnergyTariff>();
                    while (reader.Read())
                    {
                        result.Add(ReadTariff(reader));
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

        public long SaveTariff(FixedEnergyTariff tariff)
        {
            // The month goes in the high byte and the day in the low byte, so numeric order
            // follows calendar order: March 15 gives 3 << 8 | 15 = 783, and December 31 gives
            // 3103. A range such as November 1 to February 28 becomes 2817 to 540, a start greater
            // than its end, which the check below treats as wrapping over the new year.
            var dateFrom = tariff.DateFrom.Month << 8 | tariff.DateFrom.Day;
            // The packed values are bound several times below, matching the ? placeholders in
            // order. The ten column values come first, then 4, 4, 2 and 4 arguments for each range
            // block. Changing a condition means changing its arguments at the same position.
            var dateTo = tariff.DateTo.Month << 8 | tariff.DateTo.Day;

            // Example of the overlap test: a stored range of January 1 to March 31 (257 to 799)
            // and a new range of March 31 to June 30 (799 to 1566) do not conflict, because 799 >
            // 799 is false. A new range of January 10 to 20 (266 to 276) does conflict with a
            // stored November 1 to February 28 (2817 to 540), because 540 > 266.
            try
            {
                // INSERT ... SELECT ... WHERE adds the row only when the counting subquery finds
                // no stored tariff that overlaps the new one in date, weekday and time-of-day
                // ranges together. Each range test has four cases. If both ranges are plain (from
                // <= to), they overlap when stored from < new to and stored to > new from. If
                // either one wraps, they overlap when stored from < new to or stored to > new
                // from. If both wrap, they always overlap. Priority and prices play no part in the
                // check.
                using (SqlCommand cmd = CreateCommand(
                    "INSERT INTO fixedEnergyTariff (\n" +
                    "    title,\n" +
                    "    priority,\n" +
                    "    consumedEnergyPrice,\n" +
                    "    producedEnergyPrice,\n" +
                    "    dateFrom,\n" +
                    "    dateTo,\n" +
                    "    weekDayFrom,\n" +
                    "    weekDayTo,\n" +
                    "    dayTimeFrom,\n" +
                    "    dayTimeTo)\n" +
                    "SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?\n" +
                    "WHERE 0 = (\n" +
                    "    SELECT COUNT(*) FROM fixedEnergyTariff\n" +
                    "    WHERE\n" +
                    "        (\n" +
                    "            (dateFrom <= dateTo AND ? <= ? AND (dateFrom < ? AND dateTo > ?))\n" +
                    "            OR (dateFrom <= dateTo AND ? > ? AND (dateFrom < ? OR dateTo > ?))\n" +
                    "            OR (dateFrom > dateTo AND ? > ?)\n" +
                    "            OR (dateFrom > dateTo AND ? <= ? AND (dateFrom < ? OR dateTo > ?))\n" +
                    "        )\n" +
                    "        AND\n" +
                    "        (\n" +
                    "            (weekDayFrom <= weekDayTo AND ? <= ? AND (weekDayFrom < ? AND weekDayTo > ?))\n" +
                    "            OR (weekDayFrom <= weekDayTo AND ? > ? AND (weekDayFrom < ? OR weekDayTo > ?))\n" +
                    "            OR (weekDayFrom > weekDayTo AND ? > ?)\n" +
                    "            OR (weekDayFrom > weekDayTo AND ? <= ? AND (weekDayFrom < ? OR weekDayTo > ?))\n" +
                    "        )\n" +
                    "        AND\n" +
                    "        (\n" +
                    "            (dayTimeFrom <= dayTimeTo AND ? <= ? AND (dayTimeFrom < ? AND dayTimeTo > ?))\n" +
                    "            OR (dayTimeFrom <= dayTimeTo AND ? > ? AND (dayTimeFrom < ? OR dayTimeTo > ?))\n" +
                    "            OR (dayTimeFrom > dayTimeTo AND ? > ?)\n" +
                    "            OR (dayTimeFrom > dayTimeTo AND ? <= ? AND (dayTimeFrom < ? OR dayTimeTo > ?))\n" +
                    "        )\n" +
                    ");\n" +
                    "SELECT last_insert_rowid(), changes()",
                    tariff.Title,
                    tariff.Priority,
                    tariff.ConsumedEnergyPrice,
                    tariff.ProducedEnergyPrice,
                    dateFrom,
                    dateTo,
                    tariff.WeekDayFrom,
                    tariff.WeekDayTo,
                    tariff.DayTimeFrom,
                    tariff.DayTimeTo,

                    dateFrom, dateTo, dateTo, dateFrom,
                    dateFrom, dateTo, dateTo, dateFrom,
                    dateFrom, dateTo,
                    dateFrom, dateTo, dateTo, dateFrom,

                    tariff.WeekDayFrom, tariff.WeekDayTo, tariff.WeekDayTo, tariff.WeekDayFrom,
                    tariff.WeekDayFrom, tariff.WeekDayTo, tariff.WeekDayTo, tariff.WeekDayFrom,
                    tariff.WeekDayFrom, tariff.WeekDayTo,
                    tariff.WeekDayFrom, tariff.WeekDayTo, tariff.WeekDayTo, tariff.WeekDayFrom,

                    tariff.DayTimeFrom, tariff.DayTimeTo, tariff.DayTimeTo, tariff.DayTimeFrom,
                    tariff.DayTimeFrom, tariff.DayTimeTo, tariff.DayTimeTo, tariff.DayTimeFrom,
                    tariff.DayTimeFrom, tariff.DayTimeTo,
                    tariff.DayTimeFrom, tariff.DayTimeTo, tariff.DayTimeTo, tariff.DayTimeFrom))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The closing SELECT without FROM always yields one row: the rowid, then
                        // changes().
                        reader.Read();
                        long id = 0;
                        reader.Read(ref id);
                        long numChanges = 0;
                        reader.Read(ref numChanges);
                        // changes() is 0 when the WHERE refused the insert. In that case
                        // last_insert_rowid() still returns an earlier value, so the id is used
                        // and written to the tariff only when a row was added.
                        if (numChanges != 0)
                        {
                            return tariff.FixedEnergyTariffId = id;
                        }
                    }
                    // A return of 0 tells the caller the tariff conflicted; its
                    // FixedEnergyTariffId is left unchanged.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Updates the row with the tariff's id unless another tariff overlaps it in all three
        /// ranges. The &lt;&gt; test leaves the row itself out of the count, and the overlap test
        /// uses the same four cases as SaveTariff.
        /// </summary>
        public bool UpdateTariff(FixedEnergyTariff tariff)
        {
            var dateFrom = tariff.DateFrom.Month << 8 | tariff.DateFrom.Day;
            var dateTo = tariff.DateTo.Month << 8 | tariff.DateTo.Day;
            try
            {
                // The first ten arguments fill the SET list. The id is then bound twice, once to
                // pick the row and once to exclude it from the count, and the three range blocks
                // follow in the same layout as SaveTariff.
                using (SqlCommand cmd = CreateCommand(
                    "UPDATE fixedEnergyTariff SET\n" +
                    "    title = ?,\n" +
                    "    priority = ?,\n" +
                    "    consumedEnergyPrice = ?,\n" +
                    "    producedEnergyPrice = ?,\n" +
                    "    dateFrom = ?,\n" +
                    "    dateTo = ?,\n" +
                    "    weekDayFrom = ?,\n" +
                    "    weekDayTo = ?,\n" +
                    "    dayTimeFrom = ?,\n" +
                    "    dayTimeTo = ?\n" +
                    "WHERE fixedEnergyTariffId = ? AND 0 = (\n" +
                    "    SELECT COUNT(*) FROM fixedEnergyTariff\n" +
                    "    WHERE\n" +
                    "        (\n" +
                    "            fixedEnergyTariffId <> ?\n" +
                    "        )\n" +
                    "        AND\n" +
                    "        (\n" +
                    "            (dateFrom <= dateTo AND ? <= ? AND (dateFrom < ? AND dateTo > ?))\n" +
                    "            OR (dateFrom <= dateTo AND ? > ? AND (dateFrom < ? OR dateTo > ?))\n" +
                    "            OR (dateFrom > dateTo AND ? > ?)\n" +
                    "            OR (dateFrom > dateTo AND ? <= ? AND (dateFrom < ? OR dateTo > ?))\n" +
                    "        )\n" +
                    "        AND\n" +
                    "        (\n" +
                    "            (weekDayFrom <= weekDayTo AND ? <= ? AND (weekDayFrom < ? AND weekDayTo > ?))\n" +
                    "            OR (weekDayFrom <= weekDayTo AND ? > ? AND (weekDayFrom < ? OR weekDayTo > ?))\n" +
                    "            OR (weekDayFrom > weekDayTo AND ? > ?)\n" +
                    "            OR (weekDayFrom > weekDayTo AND ? <= ? AND (weekDayFrom < ? OR weekDayTo > ?))\n" +
                    "        )\n" +
                    "        AND\n" +
                    "        (\n" +
                    "            (dayTimeFrom <= dayTimeTo AND ? <= ? AND (dayTimeFrom < ? AND dayTimeTo > ?))\n" +
                    "            OR (dayTimeFrom <= dayTimeTo AND ? > ? AND (dayTimeFrom < ? OR dayTimeTo > ?))\n" +
                    "            OR (dayTimeFrom > dayTimeTo AND ? > ?)\n" +
                    "            OR (dayTimeFrom > dayTimeTo AND ? <= ? AND (dayTimeFrom < ? OR dayTimeTo > ?))\n" +
                    "        )\n" +
                    ");\n" +
                    "SELECT changes()",
                    tariff.Title,
                    tariff.Priority,
                    tariff.ConsumedEnergyPrice,
                    tariff.ProducedEnergyPrice,
                    tariff.DateFrom.Month << 8 | tariff.DateFrom.Day,
                    tariff.DateTo.Month << 8 | tariff.DateTo.Day,
                    tariff.WeekDayFrom,
                    tariff.WeekDayTo,
                    tariff.DayTimeFrom,
                    tariff.DayTimeTo,
                    tariff.FixedEnergyTariffId,
                    tariff.FixedEnergyTariffId,

                    dateFrom, dateTo, dateTo, dateFrom,
                    dateFrom, dateTo, dateTo, dateFrom,
                    dateFrom, dateTo,
                    dateFrom, dateTo, dateTo, dateFrom,

                    tariff.WeekDayFrom, tariff.WeekDayTo, tariff.WeekDayTo, tariff.WeekDayFrom,
                    tariff.WeekDayFrom, tariff.WeekDayTo, tariff.WeekDayTo, tariff.WeekDayFrom,
                    tariff.WeekDayFrom, tariff.WeekDayTo,
                    tariff.WeekDayFrom, tariff.WeekDayTo, tariff.WeekDayTo, tariff.WeekDayFrom,

                    tariff.DayTimeFrom, tariff.DayTimeTo, tariff.DayTimeTo, tariff.DayTimeFrom,
                    tariff.DayTimeFrom, tariff.DayTimeTo, tariff.DayTimeTo, tariff.DayTimeFrom,
                    tariff.DayTimeFrom, tariff.DayTimeTo,
                    tariff.DayTimeFrom, tariff.DayTimeTo, tariff.DayTimeTo, tariff.DayTimeFrom))
                {
                    // changes() is 0 both when no tariff has the id and when a conflict blocked
                    // the update, so false does not say which of the two happened.
                    return (long)cmd.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }

        }

        /// <summary>
        /// Reads columns by position in the order of the SELECT lists in GetTariff and ListTariffs.
        /// Dates come back as packed integers and weekdays as DayOfWeek.
        /// </summary>
        private static FixedEnergyTariff ReadTariff(SqlReader reader)
        {
            var result = new FixedEnergyTariff();
            reader.Read(ref result.FixedEnergyTariffId);
            reader.Read(ref result.Title);
            reader.Read(ref result.Priority);
            reader.Read(ref result.ConsumedEnergyPrice);
            reader.Read(ref result.ProducedEnergyPrice);
            int dateFrom = 0;
            reader.Read(ref dateFrom);
            int dateTo = 0;
            reader.Read(ref dateTo);
            reader.Read<DayOfWeek>(ref result.WeekDayFrom);
            reader.Read<DayOfWeek>(ref result.WeekDayTo);
            reader.Read(ref result.DayTimeFrom);
            reader.Read(ref result.DayTimeTo);

            // Unpacks the month from the high byte and the day from the low byte: 783 gives (783
            // >> 8) & 0xff = 3 and 783 & 0xff = 15, that is March 15.
            result.DateFrom = new MonthDay((dateFrom >> 8) & 0xff, dateFrom & 0xff);
            result.DateTo = new MonthDay((dateTo >> 8) & 0xff, dateTo & 0xff);

            return result;
        }

    }
}
