/*
 * Stores charging sessions in the chargingSession table and reads them back, using SQLite features
 * such as ROWID, changes() and last_insert_rowid(). Each public method builds one command through
 * the base class's CreateCommand and binds its arguments to the ? placeholders in the order they
 * appear in the SQL. On any exception a method calls ReportDatabaseError and then rethrows. The
 * three queries that load whole sessions select the same 35 columns in one fixed order and pass
 * the reader to ReadChargingSession, which reads them in that order. Updates end with SELECT
 * changes() so the caller learns whether the id existed, and the count and list queries build
 * their WHERE clause from whichever Option filters hold a value.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Internal implementation of IChargingSessionRepository. Command creation and error reporting
    /// come from RepositoryBase.
    /// </summary>
    internal class ChargingSessionRepository : RepositoryBase, IChargingSessionRepository
    {
        /// <summary>
        /// Passes the database settings and the error reporter straight to RepositoryBase, which
        /// supplies the CreateCommand and ReportDatabaseError used below. Apart from the static
        /// Columns table, the class keeps no state of its own.
        /// </summary>
        public ChargingSessionRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Trims the table so that only the numberLeft rows with the highest ROWID remain. The
        /// subquery orders rows newest first and skips numberLeft of them with OFFSET. Because
        /// LIMIT -1 means no limit in SQLite, it then selects every row after those. Example: with
        /// 10 rows and numberLeft 3, the 7 rows with the lowest ROWIDs are deleted; with numberLeft
        /// 0, every row is deleted.
        /// </summary>
        public void DeleteOldSessions(int numberLeft)
        {
            // Every method uses the same catch: it reports through the base class, then uses a
            // bare throw so the caller still sees the original exception and its stack trace.
            try
            {
                using (var c = CreateCommand(@"DELETE FROM chargingSession
WHERE ROWID IN (SELECT ROWID FROM chargingSession ORDER BY ROWID DESC LIMIT -1 OFFSET ?)", numberLeft))
                {
                    // The affected-row count is discarded, so the caller gets no sign of how many
                    // sessions were removed.
                    _ = c.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Writes all end-of-session values in one UPDATE and reports whether a row with that id
        /// exists. The optional cost and intervention arguments default to null but are still
        /// listed in the SET clause, so leaving them out writes the null parameter to those columns
        /// instead of keeping their old values.
        /// </summary>
        public bool FinishChargingSession(long chargingSessionId, DateTime chargingEndedTime, TimeSpan timeSpentCharging, ulong meterValueEnd, float activeEnergyConsumed, float maxSessionPower, ChargingSessionStatus chargingSessionStatus, ChargingSessionStopReason chargingSessionStopReason, float? energyCosts = null, float? gridConnectionCosts = null, float? powerManagementSavings = null, int? powerManagementOverloadInterventions = null)
        {
            try
            {
                // The arguments follow the order of the placeholders: the eleven SET values first,
                // then chargingSessionId for the WHERE clause. Adding a column therefore means
                // inserting both its "= ?" and its argument at matching positions.
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    chargingEndedTime = ?,
    timeSpentCharging = ?,
    meterValueEnd = ?,
    activeEnergyConsumed = ?,
    maxSessionPower = ?,
    chargingSessionStatusId = ?,
    chargingSessionStopReasonId = ?,
    energyCosts = ?,
    gridConnectionCosts = ?,
    powerManagementSavings = ?,
    powerManagementOverloadInterventions = ?
WHERE chargingSessionId = ?;
SELECT changes()", chargingEndedTime, timeSpentCharging, meterValueEnd, activeEnergyConsumed, maxSessionPower, chargingSessionStatus, chargingSessionStopReason, energyCosts, gridConnectionCosts, powerManagementSavings, powerManagementOverloadInterventions, chargingSessionId))
                {
                    // changes() gives the number of rows the UPDATE touched, and SQLite counts a
                    // matched row even when the new values equal the old ones. So the method
                    // returns false only when no row has the id.
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Reads a single column of one session. Returns null when no row has the given id;
        /// otherwise it returns whatever the reader's int? overload yields for the stored value.
        /// </summary>
        public int? GetBackendTransactionId(long chargingSessionId)
        {
            try
            {
                using (var c = CreateCommand(@"SELECT
    backendTransactionId
FROM chargingSession WHERE chargingSessionId = ?", chargingSessionId))
                using (var reader = c.ExecuteReader())
                {
                    // Starts as null so that a missing row falls through to the return without any
                    // read.
                    int? backendTransactionId = null;
                    if (reader.Read())
                    {
                        reader.Read(out backendTransactionId);
                    }
                    return backendTransactionId;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Loads a single session by id, or returns null when no row matches.
        /// </summary>
        public ChargingSession GetChargingSession(long chargingSessionId)
        {
            try
            {
                // The column order must match the order of the reads in ReadChargingSession, which
                // reads by position. The same holds for the other two SELECTs that feed it.
                using (var c = CreateCommand(@"SELECT
    chargingSessionId,
    connectorId,
    identificationCode,
    parkingStartedTime,
    connectedTime,
    chargingStartedTime,
    chargingEndedTime,
    disconnectedTime,
    parkingEndedTime,
    timeSpentCharging,
    meterValueStart,
    meterValueEnd,
    activeEnergyConsumed,
    maxSessionPower,
    chargingSessionStatusId,
    chargingAuthorizationId,
    chargingReservationId,
    userId,
    userIdentificationId,
    userVehicleId,
    vehicleMeasuredMinCurrent,
    vehicleMeasuredMaxCurrent,
    vehicleMeasuredNumberOfPhases,
    chargingModeId,
    departureTime,
    predictedDepartureTime,
    requiredEnergy,
    chargingSessionStopReasonId,
    energyCosts,
    gridConnectionCosts,
    powerManagementSavings,
    powerManagementOverloadInterventions,
    backendTransactionId,
    sentToPrimaryMaster,
    sentToSecondaryMaster
FROM chargingSession WHERE chargingSessionId = ?", chargingSessionId))
                using (var reader = c.ExecuteReader())
                {
                    // A fresh ChargingSession is filled in place and returned by
                    // ReadChargingSession.
                    return reader.Read() ? ReadChargingSession(reader, new ChargingSession()) : null;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Only chargingEndedTime decides whether a session counts as unfinished; disconnectedTime
        /// and parkingEndedTime are not checked. A session closed by FinishChargingSession
        /// therefore drops out even while the vehicle is still connected.
        /// </summary>
        public ChargingSession GetLastUnfinishedChargingSession()
        {
            try
            {
                // Picks the session with the latest connectedTime among those with no end time.
                // It returns null when every session has ended or the table is empty.
                using (var c = CreateCommand(@"SELECT
    chargingSessionId,
    connectorId,
    identificationCode,
    parkingStartedTime,
    connectedTime,
    chargingStartedTime,
    chargingEndedTime,
    disconnectedTime,
    parkingEndedTime,
    timeSpentCharging,
    meterValueStart,
    meterValueEnd,
    activeEnergyConsumed,
    maxSessionPower,
    chargingSessionStatusId,
    chargingAuthorizationId,
    chargingReservationId,
    userId,
    userIdentificationId,
    userVehicleId,
    vehicleMeasuredMinCurrent,
    vehicleMeasuredMaxCurrent,
    vehicleMeasuredNumberOfPhases,
    chargingModeId,
    departureTime,
    predictedDepartureTime,
    requiredEnergy,
    chargingSessionStopReasonId,
    energyCosts,
    gridConnectionCosts,
    powerManagementSavings,
    powerManagementOverloadInterventions,
    backendTransactionId,
    sentToPrimaryMaster,
    sentToSecondaryMaster
FROM chargingSession WHERE chargingEndedTime IS NULL ORDER BY connectedTime DESC LIMIT 1"))
                using (var reader = c.ExecuteReader())
                {
                    // At most one row can arrive because of LIMIT 1, so a single Read is enough.
                    return reader.Read() ? ReadChargingSession(reader, new ChargingSession()) : null;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Counts the sessions that match the given filters. Each Option left at default adds no
        /// condition, so a call with no arguments counts every row. The filter fragments are the
        /// same as in ListChargingSessions, and a count matches a listing only while both are
        /// edited together.
        /// </summary>
        public int CountChargingSessions(Option<int> connectorId = default, Option<long?> userId = default, Option<long?> userIdentificationId = default, Option<UserIdentificationType> userIdentificationType = default, Option<UserIdentificationSource> userIdentificationSource = default, Option<ChargingSessionStopReason?> chargingSessionStopReason = default, Option<DateTime> chargingStartedTimeFrom = default, Option<DateTime> chargingStartedTimeTo = default, Option<float?> minMaxSessionPower = default, Option<float?> maxMaxSessionPower = default, Option<bool> sentToPrimaryMaster = default, Option<bool> sentToSecondaryMaster = default)
        {
            try
            {
                // The LEFT JOIN keeps sessions that have no matching userIdentification, so they
                // are counted too. Only the type and source filters read the joined columns, and
                // rows without an identification hold NULL there, so they never match those two
                // filters.
                using (var c = CreateCommand(@"SELECT
    COUNT(*)
FROM chargingSession
LEFT JOIN userIdentification ON chargingSession.userIdentificationId = userIdentification.userIdentificationId"))
                {
                    // delim is " WHERE " until the first filter is appended and " AND " after
                    // that, so the conditions join correctly for any subset. Example: with only
                    // connectorId 2 and sentToPrimaryMaster false, the SQL ends "WHERE
                    // chargingSession.connectorId = ? AND chargingSession.sentToPrimaryMaster =
                    // ?", with parameters 2 and false in that order.
                    var delim = " WHERE ";
                    if (connectorId.HasValue) { c.Text += delim + "chargingSession.connectorId = ?"; c.AddParameter(connectorId.Value); delim = " AND "; }
                    if (userId.HasValue) { c.Text += delim + "chargingSession.userId = ?"; c.AddParameter(userId.Value); delim = " AND "; }
                    if (userIdentificationId.HasValue) { c.Text += delim + "chargingSession.userIdentificationId = ?"; c.AddParameter(userIdentificationId.Value); delim = " AND "; }
                    if (userIdentificationType.HasValue) { c.Text += delim + "userIdentification.userIdentificationTypeId = ?"; c.AddParameter(userIdentificationType.Value); delim = " AND "; }
                    if (userIdentificationSource.HasValue) { c.Text += delim + "userIdentification.userIdentificationSourceId = ?"; c.AddParameter(userIdentificationSource.Value); delim = " AND "; }
                    if (chargingSessionStopReason.HasValue) { c.Text += delim + "chargingSession.chargingSessionStopReasonId = ?"; c.AddParameter(chargingSessionStopReason.Value); delim = " AND "; }
                    // The two start-time filters form a half-open range: from is inclusive and to
                    // is exclusive. Adjacent ranges such as 00:00–12:00 and 12:00–24:00 therefore
                    // never count a session twice.
                    if (chargingStartedTimeFrom.HasValue) { c.Text += delim + "chargingSession.chargingStartedTime >= ?"; c.AddParameter(chargingStartedTimeFrom.Value); delim = " AND "; }
                    if (chargingStartedTimeTo.HasValue) { c.Text += delim + "chargingSession.chargingStartedTime < ?"; c.AddParameter(chargingStartedTimeTo.Value); delim = " AND "; }
                    // The power filters also form a half-open range and exclude sessions with no
                    // recorded maxSessionPower. Example: min 7 and max 11 keep 7.0 and 10.9 but
                    // drop 11.0 and NULL.
                    if (minMaxSessionPower.HasValue) { c.Text += delim + "chargingSession.maxSessionPower IS NOT NULL AND chargingSession.maxSessionPower >= ?"; c.AddParameter(minMaxSessionPower.Value); delim = " AND "; }
                    if (maxMaxSessionPower.HasValue) { c.Text += delim + "chargingSession.maxSessionPower IS NOT NULL AND chargingSession.maxSessionPower < ?"; c.AddParameter(maxMaxSessionPower.Value); delim = " AND "; }
                    if (sentToPrimaryMaster.HasValue) { c.Text += delim + "chargingSession.sentToPrimaryMaster = ?"; c.AddParameter(sentToPrimaryMaster.Value); delim = " AND "; }
                    // The last filter leaves delim unchanged because nothing is appended after it.
                    if (sentToSecondaryMaster.HasValue) { c.Text += delim + "chargingSession.sentToSecondaryMaster = ?"; c.AddParameter(sentToSecondaryMaster.Value); }
                    // COUNT(*) comes back boxed as a long, which is unboxed and then narrowed to
                    // int.
                    return (int)(long)c.ExecuteScalar();
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Returns one page of sessions, each with its joined user identification and user. The
        /// filters are exactly those of CountChargingSessions, followed by ordering and paging. The
        /// list is empty when nothing matches.
        /// </summary>
        public IList<ChargingSessionWithUserIdentification> ListChargingSessions(Option<int> connectorId = default, Option<long?> userId = default, Option<long?> userIdentificationId = default, Option<UserIdentificationType> userIdentificationType = default, Option<UserIdentificationSource> userIdentificationSource = default, Option<ChargingSessionStopReason?> chargingSessionStopReason = default, Option<DateTime> chargingStartedTimeFrom = default, Option<DateTime> chargingStartedTimeTo = default, Option<float?> minMaxSessionPower = default, Option<float?> maxMaxSessionPower = default, Option<bool> sentToPrimaryMaster = default, Option<bool> sentToSecondaryMaster = default, Option<string> orderByColumn = default, Option<OrderDirection> orderDirection = default, Option<int> pageNumber = default, Option<int> pageSize = default)
        {
            try
            {
                // Selects 35 session columns, then 14 userIdentification columns, then 9 user
                // columns. The three readers consume them left to right, so the groups must keep
                // this order and size. The user row joins on chargingSession.userId, not through
                // the identification.
                using (var c = CreateCommand(@"SELECT
    chargingSession.chargingSessionId,
    chargingSession.connectorId,
    chargingSession.identificationCode,
    chargingSession.parkingStartedTime,
    chargingSession.connectedTime,
    chargingSession.chargingStartedTime,
    chargingSession.chargingEndedTime,
    chargingSession.disconnectedTime,
    chargingSession.parkingEndedTime,
    chargingSession.timeSpentCharging,
    chargingSession.meterValueStart,
    chargingSession.meterValueEnd,
    chargingSession.activeEnergyConsumed,
    chargingSession.maxSessionPower,
    chargingSession.chargingSessionStatusId,
    chargingSession.chargingAuthorizationId,
    chargingSession.chargingReservationId,
    chargingSession.userId,
    chargingSession.userIdentificationId,
    chargingSession.userVehicleId,
    chargingSession.vehicleMeasuredMinCurrent,
    chargingSession.vehicleMeasuredMaxCurrent,
    chargingSession.vehicleMeasuredNumberOfPhases,
    chargingSession.chargingModeId,
    chargingSession.departureTime,
    chargingSession.predictedDepartureTime,
    chargingSession.requiredEnergy,
    chargingSession.chargingSessionStopReasonId,
    chargingSession.energyCosts,
    chargingSession.gridConnectionCosts,
    chargingSession.powerManagementSavings,
    chargingSession.powerManagementOverloadInterventions,
    chargingSession.backendTransactionId,
    chargingSession.sentToPrimaryMaster,
    chargingSession.sentToSecondaryMaster,
    userIdentification.userIdentificationId,
    userIdentification.userId,
    userIdentification.userIdentificationTypeId,
    userIdentification.userIdentificationSourceId,
    userIdentification.userIdentificationStatusId,
    userIdentification.identificationCode,
    userIdentification.number,
    userIdentification.expirationDate,
    userIdentification.whiteListVersion,
    userIdentification.insertedTime,
    userIdentification.insertedByOperatorId,
    userIdentification.deletedTime,
    userIdentification.deletedByOperatorId,
    userIdentification.deleted,
    user.userId,
    user.firstName,
    user.lastName,
    user.blocked,
    user.insertedTime,
    user.insertedByOperatorId,
    user.deletedTime,
    user.deletedByOperatorId,
    user.deleted
FROM chargingSession
LEFT JOIN userIdentification ON chargingSession.userIdentificationId = userIdentification.userIdentificationId
LEFT JOIN user ON chargingSession.userId = user.userId"))
                {
                    // This filter construction repeats CountChargingSessions line for line, and
                    // each placeholder must stay paired with its parameter in the same order.
                    var delim = " WHERE ";
                    if (connectorId.HasValue) { c.Text += delim + "chargingSession.connectorId = ?"; c.AddParameter(connectorId.Value); delim = " AND "; }
                    if (userId.HasValue) { c.Text += delim + "chargingSession.userId = ?"; c.AddParameter(userId.Value); delim = " AND "; }
                    if (userIdentificationId.HasValue) { c.Text += delim + "chargingSession.userIdentificationId = ?"; c.AddParameter(userIdentificationId.Value); delim = " AND "; }
                    if (userIdentificationType.HasValue) { c.Text += delim + "userIdentification.userIdentificationTypeId = ?"; c.AddParameter(userIdentificationType.Value); delim = " AND "; }
                    if (userIdentificationSource.HasValue) { c.Text += delim + "userIdentification.userIdentificationSourceId = ?"; c.AddParameter(userIdentificationSource.Value); delim = " AND "; }
                    if (chargingSessionStopReason.HasValue) { c.Text += delim + "chargingSession.chargingSessionStopReasonId = ?"; c.AddParameter(chargingSessionStopReason.Value); delim = " AND "; }
                    if (chargingStartedTimeFrom.HasValue) { c.Text += delim + "chargingSession.chargingStartedTime >= ?"; c.AddParameter(chargingStartedTimeFrom.Value); delim = " AND "; }
                    if (chargingStartedTimeTo.HasValue) { c.Text += delim + "chargingSession.chargingStartedTime < ?"; c.AddParameter(chargingStartedTimeTo.Value); delim = " AND "; }
                    if (minMaxSessionPower.HasValue) { c.Text += delim + "chargingSession.maxSessionPower IS NOT NULL AND chargingSession.maxSessionPower >= ?"; c.AddParameter(minMaxSessionPower.Value); delim = " AND "; }
                    if (maxMaxSessionPower.HasValue) { c.Text += delim + "chargingSession.maxSessionPower IS NOT NULL AND chargingSession.maxSessionPower < ?"; c.AddParameter(maxMaxSessionPower.Value); delim = " AND "; }
                    if (sentToPrimaryMaster.HasValue) { c.Text += delim + "chargingSession.sentToPrimaryMaster = ?"; c.AddParameter(sentToPrimaryMaster.Value); delim = " AND "; }
                    if (sentToSecondaryMaster.HasValue) { c.Text += delim + "chargingSession.sentToSecondaryMaster = ?"; c.AddParameter(sentToSecondaryMaster.Value); }
                    // Ordering is appended after the WHERE clause and before paging, because SQL
                    // needs ORDER BY ahead of LIMIT and OFFSET. The Columns table and the
                    // chargingSession prefix are passed along with the requested column and
                    // direction.
                    c.AppendOrdering(orderDirection, orderByColumn, "chargingSession", Columns);
                    // Paging is appended last, after the filters and the ordering, so it applies
                    // to the ordered, filtered rows.
                    c.AppendPaging(pageSize, pageNumber);
                    using (var reader = c.ExecuteReader())
                    {
                        var result = new List<ChargingSessionWithUserIdentification>();
                        while (reader.Read())
                        {
                            // Each row gets a new object. ReadChargingSession fills its session
                            // fields in place and returns the same object, so the return value is
                            // discarded.
                            var data = new ChargingSessionWithUserIdentification();
                            _ = ReadChargingSession(reader, data);
                            // The user identification is read right after the 35 session columns.
                            // The user columns are read only when an identification was found.
                            if (UserIdentificationRepository.TryReadUserIdentification(reader, out data.UserIdentification))
                            {
                                // The result of TryReadUser is ignored; data.User keeps whatever
                                // the out parameter was set to.
                                _ = UserRepository.TryReadUser(reader, out data.User);
                            }
                            // The row is added even when no identification was found, so sessions
                            // without one still appear in the list.
                            result.Add(data);
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Inserts the session as a new row and returns the new id, also writing it into
        /// session.ChargingSessionId so the caller's object can be used in the id-based updates.
        /// Any ChargingSessionId already set on the object is not inserted.
        /// </summary>
        public long SaveChargingSession(ChargingSession session)
        {
            try
            {
                // There are 34 columns and 34 placeholders, with chargingSessionId left out, and
                // the arguments follow the column order. Several property names differ from their
                // columns: VehicleConnectedTime goes to connectedTime, ChargingDuration to
                // timeSpentCharging, SelectedDepartureTime to departureTime and
                // ProposedDepartureTime to predictedDepartureTime.
                using (var c = CreateCommand(@"INSERT INTO chargingSession (
    connectorId,
    identificationCode,
    parkingStartedTime,
    connectedTime,
    chargingStartedTime,
    chargingEndedTime,
    disconnectedTime,
    parkingEndedTime,
    timeSpentCharging,
    meterValueStart,
    meterValueEnd,
    activeEnergyConsumed,
    maxSessionPower,
    chargingSessionStatusId,
    chargingAuthorizationId,
    chargingReservationId,
    userId,
    userIdentificationId,
    userVehicleId,
    vehicleMeasuredMinCurrent,
    vehicleMeasuredMaxCurrent,
    vehicleMeasuredNumberOfPhases,
    chargingModeId,
    departureTime,
    predictedDepartureTime,
    requiredEnergy,
    chargingSessionStopReasonId,
    energyCosts,
    gridConnectionCosts,
    powerManagementSavings,
    powerManagementOverloadInterventions,
    backendTransactionId,
    sentToPrimaryMaster,
    sentToSecondaryMaster
) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);
SELECT last_insert_rowid()", session.ConnectorId, session.IdentificationCode, session.ParkingStartedTime, session.VehicleConnectedTime, session.ChargingStartedTime, session.ChargingEndedTime, session.VehicleDisconnectedTime, session.ParkingEndedTime, session.ChargingDuration, session.MeterValueStart, session.MeterValueEnd, session.ActiveEnergyConsumed, session.MaxSessionPower, session.ChargingSessionStatus, session.ChargingAuthorizationId, session.ChargingReservationId, session.UserId, session.UserIdentificationId, session.UserVehicleId, session.VehicleMeasuredMinCurrent, session.VehicleMeasuredMaxCurrent, session.VehicleMeasuredNumberOfPhases, session.ChargingMode, session.SelectedDepartureTime, session.ProposedDepartureTime, session.RequiredEnergy, session.ChargingSessionStopReason, session.EnergyCosts, session.GridConnectionCosts, session.PowerManagementSavings, session.PowerManagementOverloadInterventions, session.BackendTransactionId, session.SentToPrimaryMaster, session.SentToSecondaryMaster))
                {
                    // last_insert_rowid() gives the ROWID of the row this connection just
                    // inserted. The assignment expression yields the same long, which is both
                    // stored and returned.
                    return session.ChargingSessionId = (long)c.ExecuteScalar();
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Sets only backendTransactionId and returns false when no row has the given session id.
        /// </summary>
        public bool UpdateChargingSessionBackendTransaction(long chargingSessionId, int backendTransactionId)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    backendTransactionId = ?
WHERE chargingSessionId = ?;
SELECT changes()", backendTransactionId, chargingSessionId))
                {
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Writes the chosen departure time into departureTime, the column that ReadChargingSession
        /// loads into SelectedDepartureTime.
        /// </summary>
        public bool UpdateChargingSessionDepartureTime(long chargingSessionId, DateTime departureTime)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    departureTime = ?
WHERE chargingSessionId = ?;
SELECT changes()", departureTime, chargingSessionId))
                {
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Records when the vehicle was disconnected. This does not end the session for
        /// GetLastUnfinishedChargingSession, which looks only at chargingEndedTime.
        /// </summary>
        public bool UpdateChargingSessionDisconnectedTime(long chargingSessionId, DateTime disconnectedTime)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    disconnectedTime = ?
WHERE chargingSessionId = ?;
SELECT changes()", disconnectedTime, chargingSessionId))
                {
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Both flags are written together, so a caller that wants to change one must pass the
        /// current value of the other.
        /// </summary>
        public bool UpdateChargingSessionMasterSync(long chargingSessionId, bool sentToPrimaryMaster, bool sentToSecondaryMaster)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    sentToPrimaryMaster = ?,
    sentToSecondaryMaster = ?
WHERE chargingSessionId = ?;
SELECT changes()", sentToPrimaryMaster, sentToSecondaryMaster, chargingSessionId))
                {
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Sets parkingEndedTime alone; the other end times are left untouched.
        /// </summary>
        public bool UpdateChargingSessionParkingEnded(long chargingSessionId, DateTime parkingEnded)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    parkingEndedTime = ?
WHERE chargingSessionId = ?;
SELECT changes()", parkingEnded, chargingSessionId))
                {
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Changes only the status column, whereas FinishChargingSession writes the status together
        /// with the end values.
        /// </summary>
        public bool UpdateChargingSessionStatus(long chargingSessionId, ChargingSessionStatus chargingSessionStatus)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    chargingSessionStatusId = ?
WHERE chargingSessionId = ?;
SELECT changes()", chargingSessionStatus, chargingSessionId))
                {
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Stores the three measured vehicle values in one statement, so they are always updated
        /// together for the given session.
        /// </summary>
        public bool UpdateChargingSessionVehicleCharacteristics(long chargingSessionId, float minCurrent, float maxCurrent, int numberOfPhases)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE chargingSession SET
    vehicleMeasuredMinCurrent = ?,
    vehicleMeasuredMaxCurrent = ?,
    vehicleMeasuredNumberOfPhases = ?
WHERE chargingSessionId = ?;
SELECT changes()", minCurrent, maxCurrent, numberOfPhases, chargingSessionId))
                {
                    return (long)c.ExecuteScalar() != 0;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// Maps the current reader row onto o and returns o. Each Read(out ...) takes the next
        /// column, so the calls must follow the shared SELECT order exactly; skipping or reordering
        /// one shifts every later field. Taking the target object as a parameter lets
        /// ListChargingSessions fill a ChargingSessionWithUserIdentification.
        /// </summary>
        static ChargingSession ReadChargingSession(SqlReader reader, ChargingSession o)
        {
            reader.Read(out o.ChargingSessionId);
            reader.Read(out o.ConnectorId);
            reader.Read(out o.IdentificationCode);
            reader.Read(out o.ParkingStartedTime);
            reader.Read(out o.VehicleConnectedTime);
            reader.Read(out o.ChargingStartedTime);
            reader.Read(out o.ChargingEndedTime);
            reader.Read(out o.VehicleDisconnectedTime);

            reader.Read(out o.ParkingEndedTime);
            reader.Read(out o.ChargingDuration);
            // Milliseconds are stripped only from a duration that has a value; a null duration
            // stays null.
            if (o.ChargingDuration.HasValue) o.ChargingDuration = o.ChargingDuration.Value.StripMilliseconds();
            // The meter values are read at their column positions into local double? variables and
            // are converted only after all other reads.
            reader.Read(out double? meterValueStart);
            reader.Read(out double? meterValueEnd);
            reader.Read(out o.ActiveEnergyConsumed);
            reader.Read(out o.MaxSessionPower);
            reader.Read(out o.ChargingSessionStatus);
            reader.Read(out o.ChargingAuthorizationId);
            reader.Read(out o.ChargingReservationId);
            reader.Read(out o.UserId);
            reader.Read(out o.UserIdentificationId);
            reader.Read(out o.UserVehicleId);
            reader.Read(out o.VehicleMeasuredMinCurrent);
            reader.Read(out o.VehicleMeasuredMaxCurrent);
            reader.Read(out o.VehicleMeasuredNumberOfPhases);
            reader.Read(out o.ChargingMode);
            reader.Read(out o.SelectedDepartureTime);
            reader.Read(out o.ProposedDepartureTime);
            reader.Read(out o.RequiredEnergy);
            reader.Read(out o.ChargingSessionStopReason);
            reader.Read(out o.EnergyCosts);
            reader.Read(out o.GridConnectionCosts);
            reader.Read(out o.PowerManagementSavings);
            reader.Read(out o.PowerManagementOverloadInterventions);
            reader.Read(out o.BackendTransactionId);
            reader.Read(out o.SentToPrimaryMaster);
            reader.Read(out o.SentToSecondaryMaster);
            // This is an explicit nullable conversion: null stays null and a value loses any
            // fraction, so 12345.9 becomes 12345.
            o.MeterValueStart = (ulong?)meterValueStart;
            o.MeterValueEnd = (ulong?)meterValueEnd;
            return o;
        }

        /// <summary>
        /// Column names passed to AppendOrdering in ListChargingSessions. The keys are the same 35
        /// session columns the SELECTs read, and every value is null, so only the keys carry
        /// information here.
        /// </summary>
        static readonly Dictionary<string, object> Columns = new Dictionary<string, object>
        {
            ["chargingSessionId"] = null,
            ["connectorId"] = null,
            ["identificationCode"] = null,
            ["parkingStartedTime"] = null,
            ["connectedTime"] = null,
            ["chargingStartedTime"] = null,
            ["chargingEndedTime"] = null,
            ["disconnectedTime"] = null,
            ["parkingEndedTime"] = null,
            ["timeSpentCharging"] = null,
            ["meterValueStart"] = null,
            ["meterValueEnd"] = null,
            ["activeEnergyConsumed"] = null,
            ["maxSessionPower"] = null,
            ["chargingSessionStatusId"] = null,
            ["chargingAuthorizationId"] = null,
            ["chargingReservationId"] = null,
            ["userId"] = null,
            ["userIdentificationId"] = null,
            ["userVehicleId"] = null,
            ["vehicleMeasuredMinCurrent"] = null,
            ["vehicleMeasuredMaxCurrent"] = null,
            ["vehicleMeasuredNumberOfPhases"] = null,
            ["chargingModeId"] = null,
            ["departureTime"] = null,
            ["predictedDepartureTime"] = null,
            ["requiredEnergy"] = null,
            ["chargingSessionStopReasonId"] = null,
            ["energyCosts"] = null,
            ["gridConnectionCosts"] = null,
            ["powerManagementSavings"] = null,
            ["powerManagementOverloadInterventions"] = null,
            ["backendTransactionId"] = null,
            ["sentToPrimaryMaster"] = null,
            ["sentToSecondaryMaster"] = null
        };
    }
}
