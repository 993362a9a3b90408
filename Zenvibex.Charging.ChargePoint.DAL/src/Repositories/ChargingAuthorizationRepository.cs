/*
 * Stores and queries charging authorization records in a SQLite table through RepositoryBase's
 * command helpers, and hands them out as IChargingAuthorizationRepository through the public
 * factory at the end. Each data method builds one parameterised command and runs it. On any
 * exception it reports the error through the base class, then rethrows it unchanged.
 * CountChargingAuthorizations and ListChargingAuthorizations grow their WHERE clause from the same
 * optional filters in the same order, so a caller can count matches and then page through them.
 * ReadChargingAuthorization maps each row field by field in SELECT column order, so it must stay
 * aligned with the SELECT, INSERT and UPDATE column lists.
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
    /// <summary>
    /// Keeps no state of its own beyond what RepositoryBase holds.
    /// ChargingAuthorizationRepositoryFactory below builds it from the shared database settings and
    /// the diagnostic event queue.
    /// </summary>
    internal class ChargingAuthorizationRepository : RepositoryBase, IChargingAuthorizationRepository
    {
        public ChargingAuthorizationRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter) : base(settings, dbErrorReporter)
        {

        }
        /// <summary>
        /// Keeps the numberLeft rows with the highest ROWIDs and deletes every other row. The
        /// subquery sorts ROWIDs in descending order and skips numberLeft of them with OFFSET.
        /// LIMIT -1 lets SQLite return all the rest. Example: with ROWIDs 1 to 10 and numberLeft 3,
        /// rows 10, 9 and 8 are skipped, so rows 1 to 7 are deleted. With numberLeft 0 the table is
        /// emptied, and with numberLeft at or above the row count nothing is deleted.
        /// </summary>
        public void DeleteOldAuthorizations(int numberLeft)
        {

            try
            {
                const string sql = "DELETE FROM chargingAuthorization\n" +
                                   "WHERE ROWID IN (SELECT ROWID FROM chargingAuthorization ORDER BY ROWID DESC LIMIT -1 OFFSET ?)";

                using (var cmd = CreateCommand(sql, numberLeft))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {

                // The error is reported first and then rethrown with a bare throw, which keeps the
                // original exception and its stack trace for the caller.
                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Counts rows matching the same filters as ListChargingAuthorizations, without ordering or
        /// paging. Keep the two filter lists matching, or page counts will not agree with the
        /// listed rows.
        /// </summary>
        public int CountChargingAuthorizations(Option<long> chargingAuthorizationId = default,
            Option<string> identificationCode = default, Option<UserIdentificationType> userIdentificationType = default,
            Option<UserIdentificationSource> userIdentificationSource = default,
            Option<long?> userIdentificationId = default, Option<long?> userId = default,
            Option<DateTime> startedTimeFrom = default, Option<DateTime> startedTimeTo = default,
            Option<ChargingAuthorizationSource> authorizationSource = default,
            Option<ChargingAuthorizationStatus> authorizationStatus = default, Option<long?> connectorId = default)
        {

            try
            {
                using (var c = CreateCommand("SELECT\n    COUNT(*)\n" +
                                             "FROM chargingAuthorization\n" +
                                             "LEFT JOIN userIdentification ON chargingAuthorization.userIdentificationId = userIdentification.userIdentificationId"))
                {
                    // The first filter that is set opens the WHERE clause and each later one is
                    // joined with AND. With no filters set, every row the LEFT JOIN yields is
                    // counted. Placeholders are positional, so each AddParameter must follow its
                    // own text in the same order. Example: with only startedTimeFrom and
                    // connectorId set, the text ends in "WHERE chargingAuthorization.startedTime
                    // >= ? AND chargingAuthorization.connectorId = ?" and the two values are bound
                    // in that order.
                    var separator = " WHERE ";

                    if (chargingAuthorizationId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.chargingAuthorizationId = ?";
                        c.AddParameter(chargingAuthorizationId.Value);
                        separator = " AND ";
                    }

                    // startedTimeFrom and startedTimeTo are both inclusive bounds, so a row
                    // started exactly at either edge is counted.
                    if (startedTimeFrom.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.startedTime >= ?";
                        c.AddParameter(startedTimeFrom.Value);
                        separator = " AND ";
                    }

                    if (startedTimeTo.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.startedTime <= ?";
                        c.AddParameter(startedTimeTo.Value);
                        separator = " AND ";
                    }

                    if (identificationCode.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.identificationCode = ?";
                        c.AddParameter(identificationCode.Value);
                        separator = " AND ";
                    }
                    if (userId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.userId = ?";
                        c.AddParameter(userId.Value);
                        separator = " AND ";
                    }
                    if (userIdentificationType.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.userIdentificationTypeId = ?";
                        c.AddParameter(userIdentificationType.Value);
                        separator = " AND ";
                    }
                    // This filter tests the joined userIdentification table. Under the LEFT JOIN,
                    // an authorization with no matching identification has NULL in that column and
                    // so never matches it.
                    if (userIdentificationSource.HasValue)
                    {
                        c.Text += separator + "userIdentification.userIdentificationSourceId = ?";
                        c.AddParameter(userIdentificationSource.Value);
                        separator = " AND ";
                    }
                    if (authorizationStatus.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.authorizationStatusId = ?";
                        c.AddParameter(authorizationStatus.Value);
                        separator = " AND ";
                    }
                    if (userIdentificationId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.userIdentificationId = ?";
                        c.AddParameter(userIdentificationId.Value);
                        separator = " AND ";
                    }
                    if (connectorId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.connectorId = ?";
                        c.AddParameter(connectorId.Value);
                        separator = " AND ";
                    }
                    // As the last filter it leaves separator unchanged. A filter added after this
                    // one needs separator set to " AND " here first.
                    if (authorizationSource.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.authorizationSourceId = ?";
                        c.AddParameter(authorizationSource.Value);
  
                    }


                    // The scalar is unboxed as long and then narrowed to int. Unboxing a boxed
                    // long straight to int would throw InvalidCastException.
                    return (int)(long)c.ExecuteScalar();

                }
            }
            catch (Exception e)
            {

                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Returns authorizations matching every filter that is set, joined with their user
        /// identification, then ordered and paged.
        /// </summary>
        public IList<ChargingAuthorizationWithUserIdentification> ListChargingAuthorizations(
            Option<long> chargingAuthorizationId = default, Option<string> identificationCode = default,
            Option<UserIdentificationType> userIdentificationType = default,
            Option<UserIdentificationSource> userIdentificationSource = default,
            Option<long?> userIdentificationId = default, Option<long?> userId = default,
            Option<DateTime> startedTimeFrom = default, Option<DateTime> startedTimeTo = default,
            Option<ChargingAuthorizationSource> authorizationSource = default,
            Option<ChargingAuthorizationStatus> authorizationStatus = default, Option<long?> connectorId = default,
            Option<string> orderByColumn = default, Option<OrderDirection> orderDirection = default,
            Option<int> pageNumber = default, Option<int> pageSize = default)
        {

            try
            {
                // The first ten columns are the authorization and are read by
                // ReadChargingAuthorization. The remaining fourteen come from the LEFT JOINed
                // identification, are NULL when the authorization has none, and are handed on to
                // UserIdentificationRepository.TryReadUserIdentification. Adding or moving a
                // column here needs the same change in the matching reader.
                using (var c = CreateCommand("SELECT\n    chargingAuthorization.chargingAuthorizationId,\n" +
                                                       "    chargingAuthorization.identificationCode,\n" +
                                                       "    chargingAuthorization.userIdentificationTypeId,\n" +
                                                       "    chargingAuthorization.userIdentificationId,\n" +
                                                       "    chargingAuthorization.userId,\n" +
                                                       "    chargingAuthorization.startedTime,\n" +
                                                       "    chargingAuthorization.resolvedTime,\n" +
                                                       "    chargingAuthorization.authorizationSourceId,\n" +
                                                       "    chargingAuthorization.authorizationStatusId,\n" +
                                                       "    chargingAuthorization.connectorId,\n" +
                                                       "    userIdentification.userIdentificationId,\n" +
                                                       "    userIdentification.userId,\n" +
                                                       "    userIdentification.userIdentificationTypeId,\n" +
                                                       "    userIdentification.userIdentificationSourceId,\n" +
                                                       "    userIdentification.userIdentificationStatusId,\n" +
                                                       "    userIdentification.identificationCode,\n" +
                                                       "    userIdentification.number,\n" +
                                                       "    userIdentification.expirationDate,\n" +
                                                       "    userIdentification.whiteListVersion,\n" +
                                                       "    userIdentification.insertedTime,\n" +
                                                       "    userIdentification.insertedByOperatorId,\n" +
                                                       "    userIdentification.deletedTime,\n" +
                                                       "    userIdentification.deletedByOperatorId,\n" +
                                                       "    userIdentification.deleted\n" +
                                                       "FROM chargingAuthorization\n" +
                                                       "LEFT JOIN userIdentification ON chargingAuthorization.userIdentificationId = userIdentification.userIdentificationId"))
                {

                    // Builds the same WHERE clause as CountChargingAuthorizations, filter for
                    // filter and in the same order, so both methods agree on which rows match.
                    var separator = " WHERE ";

                    if (chargingAuthorizationId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.chargingAuthorizationId = ?";
                        c.AddParameter(chargingAuthorizationId.Value);
                        separator = " AND ";
                    }

                    if (startedTimeFrom.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.startedTime >= ?";
                        c.AddParameter(startedTimeFrom.Value);
                        separator = " AND ";
                    }

                    if (startedTimeTo.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.startedTime <= ?";
                        c.AddParameter(startedTimeTo.Value);
                        separator = " AND ";
                    }

                    if (identificationCode.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.identificationCode = ?";
                        c.AddParameter(identificationCode.Value);
                        separator = " AND ";
                    }
                    if (userId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.userId = ?";
                        c.AddParameter(userId.Value);
                        separator = " AND ";
                    }
                    if (userIdentificationType.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.userIdentificationTypeId = ?";
                        c.AddParameter(userIdentificationType.Value);
                        separator = " AND ";
                    }
                    if (userIdentificationSource.HasValue)
                    {
                        c.Text += separator + "userIdentification.userIdentificationSourceId = ?";
                        c.AddParameter(userIdentificationSource.Value);
                        separator = " AND ";
                    }
                    if (authorizationStatus.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.authorizationStatusId = ?";
                        c.AddParameter(authorizationStatus.Value);
                        separator = " AND ";
                    }
                    if (userIdentificationId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.userIdentificationId = ?";
                        c.AddParameter(userIdentificationId.Value);
                        separator = " AND ";
                    }
                    if (connectorId.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.connectorId = ?";
                        c.AddParameter(connectorId.Value);
                        separator = " AND ";
                    }
                    if (authorizationSource.HasValue)
                    {
                        c.Text += separator + "chargingAuthorization.authorizationSourceId = ?";
                        c.AddParameter(authorizationSource.Value);
                        
                    }

                    // Ordering is appended only after the last filter, so it follows the complete
                    // WHERE clause. Paging comes after it as the last part of the query text.
                    // AppendOrdering receives the requested direction and column together with the
                    // table name and the Columns keys.
                    c.AppendOrdering(orderDirection, orderByColumn, "chargingAuthorization", Columns);

                    c.AppendPaging(pageSize, pageNumber);

                    using (var reader = c.ExecuteReader())
                    {
                        var list = new List<ChargingAuthorizationWithUserIdentification>();
                        while (reader.Read())
                        {
                            // Each row fills one item in two passes over the same reader row.
                            // ReadChargingAuthorization takes the ten authorization columns, then
                            // TryReadUserIdentification continues with the identification columns
                            // and writes item.UserIdentification through out. Its bool result is
                            // not checked, so the item is added either way.
                            var item = new ChargingAuthorizationWithUserIdentification();
                            ReadChargingAuthorization(reader, item);
                            UserIdentificationRepository.TryReadUserIdentification(reader, out item.UserIdentification);
                            list.Add(item);
                        }
                        // When nothing matches, an empty list is returned, not null.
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
        /// Inserts the authorization and writes the database-assigned id back into
        /// authorization.ChargingAuthorizationId before returning the same value. The incoming
        /// ChargingAuthorizationId is not used. The nine values bind positionally to the nine
        /// placeholders in column-list order.
        /// </summary>
        public long SaveChargingAuthorization(ChargingAuthorization authorization)
        {

            try
            {
                const string sql = "INSERT INTO chargingAuthorization (\n" +
                                   "    identificationCode,\n" +
                                   "    userIdentificationTypeId,\n" +
                                   "    userIdentificationId,\n" +
                                   "    userId,\n" +
                                   "    startedTime,\n" +
                                   "    resolvedTime,\n" +
                                   "    authorizationSourceId,\n" +
                                   "    authorizationStatusId,\n" +
                                   "    connectorId\n" +
                                   ") VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?);\n" +
                                   "SELECT last_insert_rowid()";

                using (var cmd = CreateCommand(sql, authorization.IdentificationCode,
                    authorization.UserIdentificationType, authorization.UserIdentificationId,
                    authorization.UserId, authorization.StartedTime, authorization.ResolvedTime,
                    authorization.AuthorizationSource, authorization.AuthorizationStatus, 
                    authorization.ConnectorId))
                {
                    // The scalar comes from the trailing SELECT last_insert_rowid(), which gives
                    // the rowid of the row this INSERT just created on this connection.
                    return authorization.ChargingAuthorizationId = (long)cmd.ExecuteScalar();
                }
            }
            catch (Exception e)
            {

                ReportDatabaseError(e);
                throw;
            }
        }

        /// <summary>
        /// Overwrites all nine data columns of the row whose chargingAuthorizationId matches and
        /// reports whether such a row existed. The id is bound last because its placeholder is the
        /// last one, in the WHERE clause.
        /// </summary>
        public bool UpdateChargingAuthorization(ChargingAuthorization authorization)
        {

            try
            {
                const string sql = "UPDATE chargingAuthorization SET\n" +
                                   "    identificationCode = ?,\n" +
                                   "    userIdentificationTypeId = ?,\n" +
                                   "    userIdentificationId = ?,\n" +
                                   "    userId = ?,\n" +
                                   "    startedTime = ?,\n" +
                                   "    resolvedTime = ?,\n" +
                                   "    authorizationSourceId = ?,\n" +
                                   "    authorizationStatusId = ?,\n" +
                                   "    connectorId = ?\n" +
                                   "WHERE chargingAuthorizationId = ?;\n" +
                                   "SELECT changes()";

                using (var cmd = CreateCommand(sql, authorization.IdentificationCode,
                    authorization.UserIdentificationType, authorization.UserIdentificationId,
                    authorization.UserId, authorization.StartedTime, authorization.ResolvedTime,
                    authorization.AuthorizationSource, authorization.AuthorizationStatus,
                    authorization.ConnectorId, authorization.ChargingAuthorizationId))
                {
                    // changes() counts the rows touched by the UPDATE just run, so false means no
                    // row had that id.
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
        /// Reads the ten authorization columns in the exact order of the SELECT in
        /// ListChargingAuthorizations. Each call takes the next column, so reordering these lines
        /// or that SELECT shifts every later field.
        /// </summary>
        private static void ReadChargingAuthorization(SqlReader reader, ChargingAuthorization o)
        {
            reader.Read(out o.ChargingAuthorizationId);
            reader.Read(out o.IdentificationCode);
            reader.Read(ref o.UserIdentificationType);
            reader.Read(out o.UserIdentificationId);
            reader.Read(out o.UserId);
            reader.Read(ref o.StartedTime);
            reader.Read(ref o.ResolvedTime);
            reader.Read(ref o.AuthorizationSource);
            reader.Read(ref o.AuthorizationStatus);
            reader.Read(out o.ConnectorId);
        }

        /// <summary>
        /// The keys are the chargingAuthorization column names handed to AppendOrdering together
        /// with the table name. Every value is null, so only the keys carry information.
        /// </summary>
        private static readonly Dictionary<string, object> Columns = new Dictionary<string, object>
        {
            { "chargingAuthorizationId", null },
            { "identificationCode", null },
            { "userIdentificationTypeId", null },
            { "userIdentificationId", null },
            { "userId", null },
            { "startedTime", null },
            { "resolvedTime", null },
            { "authorizationSourceId", null },
            { "authorizationStatusId", null },
            { "connectorId", null },
        };

    }

    /// <summary>
    /// Lets code outside this assembly obtain the internal repository, typed as its interface. Each
    /// call builds a new instance.
    /// </summary>
    public static class ChargingAuthorizationRepositoryFactory
    {
        public static IChargingAuthorizationRepository Create()
        {

            // The diagnostic event queue serves as the database error reporter that RepositoryBase
            // receives.
            IDiagnosticEventQueue dbErrorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new ChargingAuthorizationRepository(DatabaseSettingsProvider.GetSettings(), dbErrorReporter);
        }
    }
}
