/*
 * Reads and writes rows of the userIdentification table in a SQLite database. Each public method
 * builds one parameterised command through the base class, runs it and disposes the command and
 * reader before returning; on failure it passes the exception to ReportDatabaseError and rethrows
 * it. Deleting by id is soft (a deleted flag plus a timestamp and an operator), while the two bulk
 * clears physically remove all rows with source id 3 or 2. Saving or updating a row with source id
 * 1 is refused when another live source-1 row already has the same identification code, compared
 * case-insensitively. ReadUserIdentification and TryReadUserIdentification depend on the column
 * order of the SELECT lists.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// This class is internal, so callers obtain it as IUserIdentificationRepository through
    /// UserIdentificationRepositoryFactory.
    /// </summary>
    internal class UserIdentificationRepository : RepositoryBase, IUserIdentificationRepository
    {
        public UserIdentificationRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Hard-deletes every row with source id 3, whether or not it is soft-deleted, and leaves
        /// no deleted trail; rows of other sources are untouched.
        /// </summary>
        public void ClearUserIdentificationCache()
        {
            try
            {
                using (var c = CreateCommand(@"DELETE FROM userIdentification
WHERE userIdentificationSourceId = 3"))
                {
                    c.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                // The bare throw rethrows with the original stack trace after reporting, so
                // callers still see the failure.
                throw;
            }
        }

        /// <summary>
        /// Returns true only if it turned a live row into a deleted one; an unknown id or an
        /// already deleted row gives false because of the deleted = 0 guard.
        /// </summary>
        public bool DeleteUserIdentification(long userIdentificationId, long? deletedByOperatorId = null)
        {
            try
            {
                // changes() in the same batch returns the number of rows the UPDATE changed.
                // Parameters bind in ? order, operator first and then id, and a null operator is
                // stored as given.
                using (var c = CreateCommand(@"UPDATE userIdentification SET
    deletedTime = datetime(),
    deletedByOperatorId = ?,
    deleted = 1
WHERE userIdentificationId = ? AND deleted = 0;
SELECT changes()", deletedByOperatorId, userIdentificationId))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the row even if it is soft-deleted, or null when no row has the id; only the
        /// first row read is used.
        /// </summary>
        public UserIdentification GetUserIdentification(long userIdentificationId)
        {
            try
            {
                // The column order here must match the sequence of Read calls in
                // ReadUserIdentification.
                using (var c = CreateCommand(@"SELECT
    userIdentificationId,
    userId,
    userIdentificationTypeId,
    userIdentificationSourceId,
    userIdentificationStatusId,
    identificationCode,
    number,
    expirationDate,
    whiteListVersion,
    insertedTime,
    insertedByOperatorId,
    deletedTime,
    deletedByOperatorId,
    deleted
FROM userIdentification WHERE userIdentificationId = ?", userIdentificationId))
                using (var r = c.ExecuteReader())
                    return r.Read() ? ReadUserIdentification(r) : null;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Each filter whose Option has a value adds one clause. With no filters set and
        /// skipDeleted false, every row comes back, including deleted ones.
        /// </summary>
        public IList<UserIdentification> ListUserIdentifications(
            Option<long> userId = default,
            Option<UserIdentificationType> userIdentificationType = default,
            Option<UserIdentificationSource> userIdentificationSource = default,
            Option<UserIdentificationStatus> userIdentificationStatus = default,
            Option<string> identificationCode = default,
            Option<string> number = default,
            Option<DateTime> startTime = default,
            bool skipDeleted = default)
        {
            try
            {
                using (var c = CreateCommand(@"SELECT
    userIdentificationId,
    userId,
    userIdentificationTypeId,
    userIdentificationSourceId,
    userIdentificationStatusId,
    identificationCode,
    number,
    expirationDate,
    whiteListVersion,
    insertedTime,
    insertedByOperatorId,
    deletedTime,
    deletedByOperatorId,
    deleted
FROM userIdentification"))
                {
                    // w starts as WHERE and becomes AND after the first clause, so the clauses
                    // join correctly for any subset. For example, userId and number give " WHERE
                    // userId = ? AND number = ?", with the parameters added in that same order.
                    string w = " WHERE ";
                    if (userId.HasValue)
                    {
                        c.Text += w + "userId = ?"; c.AddParameter(userId.Value); w = " AND ";
                    }
                    if (userIdentificationType.HasValue)
                    {
                        c.Text += w + "userIdentificationTypeId = ?"; c.AddParameter(userIdentificationType.Value); w = " AND ";
                    }
                    if (userIdentificationSource.HasValue)
                    {
                        c.Text += w + "userIdentificationSourceId = ?"; c.AddParameter(userIdentificationSource.Value); w = " AND ";
                    }
                    if (userIdentificationStatus.HasValue)
                    {
                        c.Text += w + "userIdentificationStatusId = ?"; c.AddParameter(userIdentificationStatus.Value); w = " AND ";
                    }
                    if (identificationCode.HasValue)
                    {
                        // The identification code matches case-insensitively, so 'ab12' finds
                        // 'AB12'; number is compared exactly.
                        c.Text += w + "identificationCode = ? COLLATE NOCASE"; c.AddParameter(identificationCode.Value); w = " AND ";
                    }
                    if (number.HasValue)
                    {
                        c.Text += w + "number = ?"; c.AddParameter(number.Value); w = " AND ";
                    }
                    if (startTime.HasValue)
                    {
                        // Keeps rows inserted at or after startTime.
                        c.Text += w + "insertedTime >= ?"; c.AddParameter(startTime.Value); w = " AND ";
                    }
                    // This clause adds no parameter, so it cannot shift the positions of the ?
                    // placeholders added before it.
                    if (skipDeleted)
                    {
                        c.Text += w + "deleted = 0";
                    }

                    // The reader is opened only after every clause has been appended to the
                    // command text.
                    using (var r = c.ExecuteReader())
                    {
                        var ulist = new List<UserIdentification>();
                        while (r.Read())
                        {
                            var u = ReadUserIdentification(r);
                            ulist.Add(u);
                        }

                        return ulist;
                    }
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Inserts a row stamped with the database's current time and returns its new id, or 0 when
        /// the duplicate check refuses the insert.
        /// </summary>
        public long SaveLocalUserIdentification(UserIdentification userIdentification)
        {
            try
            {
                // INSERT ... SELECT ... WHERE inserts zero rows when the condition fails. It
                // passes if the given source is not 1, or if no live source-1 row has the same
                // code ignoring case. For example, saving code 'AB12' with source 1 while a live
                // source-1 row holds 'ab12' inserts nothing. The last two parameters repeat the
                // source and the code for this check.
                using (var c = CreateCommand(@"INSERT INTO userIdentification (
    userId,
    userIdentificationTypeId,
    userIdentificationSourceId,
    userIdentificationStatusId,
    identificationCode,
    number,
    expirationDate,
    whiteListVersion,
    insertedTime,
    insertedByOperatorId)
SELECT ?, ?, ?, ?, ?, ?, ?, ?, datetime(), ?
WHERE ? <> 1 OR 0 = (
    SELECT COUNT(*) FROM userIdentification
    WHERE identificationCode = ? COLLATE NOCASE AND userIdentificationSourceId = 1 AND deleted = 0
);
SELECT last_insert_rowid(), changes()",
                    userIdentification.UserId,
                    userIdentification.UserIdentificationType,
                    userIdentification.UserIdentificationSource,
                    userIdentification.UserIdentificationStatus,
                    userIdentification.IdentificationCode,
                    userIdentification.Number,
                    userIdentification.ExpirationDate,
                    userIdentification.WhiteListVersion,
                    userIdentification.InsertedByOperatorId,
                    userIdentification.UserIdentificationSource,
                    userIdentification.IdentificationCode))
                using (var r = c.ExecuteReader())
                {
                    // The final SELECT returns one row holding last_insert_rowid() and then
                    // changes(), read in that order.
                    long id, ch;
                    r.Read();
                    // last_insert_rowid() keeps the connection's previous value when nothing was
                    // inserted, so id alone cannot show success and ch decides.
                    r.Read(out id);
                    r.Read(out ch);
                    if (ch != 0) // check that the insert was successful
                        return userIdentification.UserIdentificationId = id;
                }

                // Reached when the check refused the insert; the object's UserIdentificationId is
                // left unchanged, whereas on success it is set to the new id.
                return 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Overwrites the editable columns of one row by id and leaves the inserted and deleted
        /// fields alone. Returns false when no row changed, either because the id is missing or
        /// because the duplicate check refused the update; soft-deleted rows can still be updated.
        /// </summary>
        public bool UpdateLocalUserIdentification(UserIdentification userIdentification)
        {
            try
            {
                // The subquery excludes the row itself (userIdentificationId <> ?), so a source-1
                // row can keep its own code or change only its case. The outer condition tests the
                // row's stored source column, not the new source value being written.
                using (var c = CreateCommand(@"UPDATE userIdentification SET
    userId = ?,
    userIdentificationTypeId = ?,
    userIdentificationSourceId = ?,
    userIdentificationStatusId = ?,
    identificationCode = ?,
    number = ?,
    expirationDate = ?,
    whiteListVersion = ?
WHERE userIdentificationId = ? AND (userIdentificationSourceId <> 1 OR 0 = (
    SELECT COUNT(*) FROM userIdentification
    WHERE userIdentificationId <> ? AND identificationCode = ? COLLATE NOCASE AND userIdentificationSourceId = 1 AND deleted = 0
));
SELECT changes()",
                    userIdentification.UserId,
                    userIdentification.UserIdentificationType,
                    userIdentification.UserIdentificationSource,
                    userIdentification.UserIdentificationStatus,
                    userIdentification.IdentificationCode,
                    userIdentification.Number,
                    userIdentification.ExpirationDate,
                    userIdentification.WhiteListVersion,
                    userIdentification.UserIdentificationId,
                    userIdentification.UserIdentificationId,
                    userIdentification.IdentificationCode))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Hard-deletes every row with source id 2, including soft-deleted ones.
        /// </summary>
        public void DeleteUserIdentificationWhiteList()
        {
            try
            {
                using (var c = CreateCommand(@"DELETE FROM userIdentification
WHERE userIdentificationSourceId = 2"))
                {
                    c.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public void GetLocalListVersionUserIdentification()
        {
            try
            {
                using (var c = CreateCommand(@"SELECT max(whiteListVersion) FROM userIdentification
WHERE userIdentificationSourceId = 2"))
                {
                    c.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the fourteen columns in SELECT order, and each Read call takes the next column.
        /// Adding or reordering a column means changing both SELECT lists and this sequence.
        /// </summary>
        private static UserIdentification ReadUserIdentification(SqlReader reader)
        {
            var userIdentification = new UserIdentification();
            reader.Read(out userIdentification.UserIdentificationId);
            reader.Read(out userIdentification.UserId);
            reader.Read<UserIdentificationType>(ref userIdentification.UserIdentificationType);
            reader.Read<UserIdentificationSource>(ref userIdentification.UserIdentificationSource);
            reader.Read<UserIdentificationStatus>(ref userIdentification.UserIdentificationStatus);
            reader.Read(out userIdentification.IdentificationCode);
            reader.Read(out userIdentification.Number);
            reader.Read(ref userIdentification.ExpirationDate);
            reader.Read(out userIdentification.WhiteListVersion);
            reader.Read(ref userIdentification.InsertedTime);
            reader.Read(out userIdentification.InsertedByOperatorId);
            reader.Read(ref userIdentification.DeletedTime);
            reader.Read(out userIdentification.DeletedByOperatorId);
            reader.Read(ref userIdentification.Deleted);

            return userIdentification;
        }

        /// <summary>
        /// For readers whose id column may be null: a null id leaves the out value null, returns
        /// false and reads no further columns; otherwise it fills the object exactly as
        /// ReadUserIdentification does.
        /// </summary>
        internal static bool TryReadUserIdentification(SqlReader reader, out UserIdentification userIdentification)
        {
            userIdentification = null;
            reader.Read(out long? userIdentificationId);
            if (userIdentificationId.HasValue)
            {
                userIdentification = new UserIdentification { UserIdentificationId = userIdentificationId.Value };
                reader.Read(out userIdentification.UserId);
                reader.Read<UserIdentificationType>(ref userIdentification.UserIdentificationType);
                reader.Read<UserIdentificationSource>(ref userIdentification.UserIdentificationSource);
                reader.Read<UserIdentificationStatus>(ref userIdentification.UserIdentificationStatus);
                reader.Read(out userIdentification.IdentificationCode);
                reader.Read(out userIdentification.Number);
                reader.Read(ref userIdentification.ExpirationDate);
                reader.Read(out userIdentification.WhiteListVersion);
                reader.Read(ref userIdentification.InsertedTime);
                reader.Read(out userIdentification.InsertedByOperatorId);
                reader.Read(ref userIdentification.DeletedTime);
                reader.Read(out userIdentification.DeletedByOperatorId);
                reader.Read(ref userIdentification.Deleted);
            }
            return userIdentificationId.HasValue;
        }
    }
}
