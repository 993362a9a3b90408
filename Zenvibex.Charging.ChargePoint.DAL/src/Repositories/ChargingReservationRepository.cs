/*
 * Stores charging reservations in a SQLite table and reads them back, one by id or many by
 * optional filters. ReadChargingReservation maps each row in SELECT column order.
 * CancelChargingReservation sets a status unconditionally, while FinishReservation changes it only
 * from status id 1. Both, like UpdateChargingReservation, use SELECT changes() to tell the caller
 * whether a row was updated. Each data method reports any exception through RepositoryBase and
 * rethrows it unchanged, and the public factory below builds the internal class from the shared
 * settings and diagnostic queue.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    internal class ChargingReservationRepository : RepositoryBase, IChargingReservationRepository
    {
        public ChargingReservationRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter) : base(settings,dbErrorReporter)
        {
        }

        /// <summary>
        /// Keeps the numberLeft rows with the highest ROWIDs and deletes all others. The subquery
        /// skips numberLeft ROWIDs in descending order, and LIMIT -1 returns the rest. Example:
        /// with ROWIDs 1 to 5 and numberLeft 2, only rows 4 and 5 remain.
        /// </summary>
        public void DeleteOldReservations(int numberLeft)
        {

            try
            {
                const string sql = "DELETE FROM chargingReservation\n" +
                                   "WHERE ROWID IN (SELECT ROWID FROM chargingReservation ORDER BY ROWID DESC LIMIT -1 OFFSET ?)";

                using (var cmd = CreateCommand(sql, numberLeft))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {

                // The bare throw rethrows the same exception, with its stack trace, after
                // reporting.
                ReportDatabaseError(e);
                throw;
            }
        }
        /// <summary>
        /// Sets the status whatever the current one is, and returns false only when no row has that
        /// id.
        /// </summary>
        public bool CancelChargingReservation(long chargingReservationId, ChargingReservationStatus status)
        {
            try
            {
                const string sql = "UPDATE chargingReservation SET\n" +
                                   "    chargingReservationStatusId = ?\n" +
                                   "WHERE chargingReservationId = ?;\n" +
                                   "SELECT changes()";

                // status is bound first because its placeholder comes first, in SET. The id fills
                // the WHERE placeholder.
                using (var cmd = CreateCommand(sql, status, chargingReservationId))
                {
                    return (long)cmd.ExecuteScalar() != 0;
                }
            }
            catch (Exception e)
            {

                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Changes the status only while the stored status id is 1. A second call for the same
        /// reservation, or a call once its status is anything other than 1, returns false and
        /// leaves the row untouched.
        /// </summary>
        public bool FinishReservation(long chargingReservationId, ChargingReservationStatus status)
        {
            try
            {
                const string sql = "UPDATE chargingReservation SET\n" +
                                   "    chargingReservationStatusId = ?\n" +
                                   "WHERE chargingReservationId = ? AND chargingReservationStatusId = 1;\n" +
                                   "SELECT changes()";

                using (var cmd = CreateCommand(sql, status, chargingReservationId))
                {
                    return (long)cmd.ExecuteScalar() != 0;
                }
            }
            catch (Exception e)
            {
                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Returns null rather than throwing when no row has that id, and at most the first row
        /// read is mapped.
        /// </summary>
        public ChargingReservation GetChargingReservation(long chargingReservationId)
        {
            try
            {
                // The column order here and in ListChargingReservations must match the field order
                // in ReadChargingReservation.
                const string sql = "SELECT\n" +
                                   "    chargingReservationId,\n" +
                                   "    connectorId,\n" +
                                   "    chargingReservationStatusId,\n" +
                                   "    receivedDate,\n" +
                                   "    expiryDate,\n" +
                                   "    userIdentificationId,\n" +
                                   "    userIdentificationTypeId,\n" +
                                   "    identificationCode,\n" +
                                   "    parentIdentificationCode,\n" +
                                   "    backendReservationId\n" +
                                   "FROM chargingReservation WHERE chargingReservationId = ?";

                using (var cmd = CreateCommand(sql, chargingReservationId))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                        return ReadChargingReservation(reader);

                    return null;
                }
            }
            catch (Exception e)
            {

                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Every unset filter is skipped, so with none set all reservations are returned. No ORDER
        /// BY is added, so rows come back in whatever order SQLite yields.
        /// </summary>
        public IList<ChargingReservation> ListChargingReservations(Option<int> connectorId = default,
            Option<string> identificationCode = default, Option<string> parentIdentificationCode = default, 
            Option<int> backendReservationId = default, Option<ChargingReservationStatus> status = default, 
            Option<DateTime> expiryFrom = default, Option<DateTime> expiryTo = default)
        {
            try
            {
                using(var c = CreateCommand("SELECT\n" +
                                            "    chargingReservationId,\n" +
                                            "    connectorId,\n" +
                                            "    chargingReservationStatusId,\n" +
                                            "    receivedDate,\n" +
                                            "    expiryDate,\n" +
                                            "    userIdentificationId,\n" +
                                            "    userIdentificationTypeId,\n" +
                                            "    identificationCode,\n" +
                                            "    parentIdentificationCode,\n" +
                                            "    backendReservationId\n" +
                                            "FROM chargingReservation"))
                {

                    // The first filter that is set opens the WHERE clause and each later one joins
                    // with AND. Parameters are bound in the same order as their placeholders are
                    // appended. Example: with connectorId 1 and status set, the text gets "WHERE
                    // connectorId = ? AND chargingReservationStatusId = ?", bound to 1 and the
                    // status.
                    var separator = " WHERE ";

                    if (connectorId.HasValue)
                    {
                        c.Text += separator + "connectorId = ?";
                        c.AddParameter(connectorId.Value);
                        separator = " AND ";
                    }

                    if (status.HasValue)
                    {
                        c.Text += separator + "chargingReservationStatusId = ?";
                        c.AddParameter(status.Value);
                        separator = " AND ";
                    }

                    // The expiry window is half open: expiryFrom is inclusive and expiryTo
                    // exclusive. With from 10:00 and to 11:00, a reservation expiring at 10:00 is
                    // returned but one expiring at 11:00 is not.
                    if (expiryFrom.HasValue)
                    {
                        c.Text += separator + "expiryDate >= ?";
                        c.AddParameter(expiryFrom.Value);
                        separator = " AND ";
                    }

                    if (expiryTo.HasValue)
                    {
                        c.Text += separator + "expiryDate < ?";
                        c.AddParameter(expiryTo.Value);
                        separator = " AND ";
                    }
                    
                    if (identificationCode.HasValue)
                    {
                        c.Text += separator + "identificationCode = ?";
                        c.AddParameter(identificationCode.Value);
                        separator = " AND ";
                    }
                    
                    if (parentIdentificationCode.HasValue)
                    {
                        c.Text += separator + "parentIdentificationCode = ?";
                        c.AddParameter(parentIdentificationCode.Value);
                        separator = " AND ";
                    }

                    // As the last filter it does not move separator on, so a filter added after
                    // this one must set it first.
                    if (backendReservationId.HasValue)
                    {
                        c.Text += separator + "backendReservationId = ?";
                        c.AddParameter(backendReservationId.Value);
                    }

                    using (var reader = c.ExecuteReader())
                    {
                        var list = new List<ChargingReservation>();
                        while (reader.Read())
                            list.Add(ReadChargingReservation(reader));
                        // An empty list is returned when nothing matches.
                        return list;
                    }
                }
            }
            catch (Exception e)
            {

                ReportDatabaseError(e);
                throw;
            }

        }

        /// <summary>
        /// Inserts the reservation, stores the database-assigned id on
        /// reservation.ChargingReservationId and returns that value. The incoming id is ignored.
        /// </summary>
        public long SaveChargingReservation(ChargingReservation reservation)
        {

            try
            {
                const string sql = "INSERT INTO chargingReservation (\n" +
                                   "    connectorId,\n" +
                                   "    chargingReservationStatusId,\n" +
                                   "    receivedDate,\n" +
                                   "    expiryDate,\n" +
                                   "    userIdentificationId,\n" +
                                   "    userIdentificationTypeId,\n" +
                                   "    identificationCode,\n" +
                                   "    parentIdentificationCode,\n" +
                                   "    backendReservationId\n" +
                                   ") VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?);\n" +
                                   "SELECT last_insert_rowid()";

                using (var cmd = CreateCommand(sql, reservation.ConnectorId, reservation.ChargingReservationStatus,
                    reservation.ReceivedDate, reservation.ExpiryDate, reservation.UserIdentificationId,
                    reservation.UserIdentificationType, reservation.IdentificationCode, reservation.ParentIdentificationCode,
                    reservation.BackendReservationId
                    ))
                {
                    // The value read is the result of the trailing SELECT last_insert_rowid(), the
                    // rowid of the row just inserted on this connection.
                    return reservation.ChargingReservationId = (long)cmd.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Overwrites all nine data columns of the row with the reservation's id, which is bound
        /// last for the WHERE placeholder. Returns false when no row had that id.
        /// </summary>
        public bool UpdateChargingReservation(ChargingReservation reservation)
        {
            try
            {
                const string sql = "UPDATE chargingReservation SET\n" +
                                   "    connectorId = ?,\n" +
                                   "    chargingReservationStatusId = ?,\n" +
                                   "    receivedDate = ?,\n" +
                                   "    expiryDate = ?,\n" +
                                   "    userIdentificationId = ?,\n" +
                                   "    userIdentificationTypeId = ?,\n" +
                                   "    identificationCode = ?,\n" +
                                   "    parentIdentificationCode = ?,\n" +
                                   "    backendReservationId = ?\n" +
                                   "WHERE chargingReservationId = ?;\n" +
                                   "SELECT changes()";

                using (var cmd = CreateCommand(sql, reservation.ConnectorId, reservation.ChargingReservationStatus,
                    reservation.ReceivedDate, reservation.ExpiryDate, reservation.UserIdentificationId,
                    reservation.UserIdentificationType, reservation.IdentificationCode,
                    reservation.ParentIdentificationCode, reservation.BackendReservationId,
                    reservation.ChargingReservationId
                    ))
                {
                    return (long)cmd.ExecuteScalar() != 0;
                }
            }
            catch (Exception e)
            {
                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Builds a new reservation from the current row, taking one column per call in the order
        /// of the SELECT lists in GetChargingReservation and ListChargingReservations.
        /// </summary>
        private static ChargingReservation ReadChargingReservation(SqlReader reader)
        {
            var o = new ChargingReservation();

            reader.Read(out o.ChargingReservationId);
            reader.Read(out o.ConnectorId);
            reader.Read(ref o.ChargingReservationStatus);
            reader.Read(ref o.ReceivedDate);
            reader.Read(ref o.ExpiryDate);
            reader.Read(out o.UserIdentificationId);
            reader.Read(ref o.UserIdentificationType);
            reader.Read(out o.IdentificationCode);
            reader.Read(out o.ParentIdentificationCode);
            reader.Read(out o.BackendReservationId);

            return o;
        }
    }

    /// <summary>
    /// Lets callers outside this assembly obtain the internal repository as its interface, with the
    /// diagnostic event queue acting as the database error reporter. Each call returns a new
    /// instance.
    /// </summary>
    public static class ChargingReservationRepositoryFactory
    {
        public static IChargingReservationRepository Create()
        {


            IDiagnosticEventQueue dbErrorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new ChargingReservationRepository(DatabaseSettingsProvider.GetSettings(), dbErrorReporter);
        }
    }
}
