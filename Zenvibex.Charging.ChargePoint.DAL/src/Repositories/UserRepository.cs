/*
 * Stores people in the user table of the same SQLite database, with one parameterised command per
 * call and report-and-rethrow on failure. Deleting a user soft-deletes every live identification
 * row of that user and then the user row, in one batch. Reads return soft-deleted users unless a
 * list call asks to skip them. ReadUser and TryReadUser depend on the column order of the SELECT
 * lists.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    internal class UserRepository : RepositoryBase, IUserRepository
    {
        public UserRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Returns true only when the user row itself changed, because changes() after the second
        /// UPDATE counts that statement alone. An already deleted user gives false even if live
        /// identifications were just marked deleted.
        /// </summary>
        public bool DeleteUser(long userId, long? deletedByOperatorId = null)
        {
            try
            {
                // Parameters come in pairs, operator and then user id, once for each UPDATE in
                // statement order.
                using (var c = CreateCommand(@"UPDATE userIdentification SET
    deletedTime = datetime(),
    deletedByOperatorId = ?,
    deleted = 1
WHERE userId = ? AND deleted = 0;
UPDATE user SET
    deletedTime = datetime(),
    deletedByOperatorId = ?,
    deleted = 1
WHERE userId = ? AND deleted = 0;
SELECT changes()", deletedByOperatorId, userId,
                    deletedByOperatorId, userId))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns null when no row matches; soft-deleted users are still returned.
        /// </summary>
        public User GetUser(long userId)
        {
            try
            {
                using (var c = CreateCommand(@"SELECT
    userId,
    firstName,
    lastName,
    blocked,
    insertedTime,
    insertedByOperatorId,
    deletedTime,
    deletedByOperatorId,
    deleted
FROM user WHERE userId = ?", userId))
                using (var r = c.ExecuteReader())
                    return r.Read() ? ReadUser(r) : null;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// The optional clause is constant text with no parameters, so appending it to the query
        /// string adds no input to the SQL.
        /// </summary>
        public IList<User> ListUsers(bool skipDeleted = false)
        {
            try
            {
                using (var c = CreateCommand(@"SELECT
    userId,
    firstName,
    lastName,
    blocked,
    insertedTime,
    insertedByOperatorId,
    deletedTime,
    deletedByOperatorId,
    deleted
FROM user" + (skipDeleted ? " WHERE deleted = 0" : "")))
                using (var r = c.ExecuteReader())
                {
                    var users = new List<User>();
                    while (r.Read())
                    {
                        users.Add(ReadUser(r));
                    }

                    return users;
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Inserts with the database's current time, writes the new rowid back into user.UserId and
        /// returns it; any UserId already on the object is not sent.
        /// </summary>
        public long SaveUser(User user)
        {
            try
            {
                using (var c = CreateCommand(@"INSERT INTO user (
    firstName,
    lastName,
    blocked,
    insertedTime,
    insertedByOperatorId)
VALUES (?, ?, ?, datetime(), ?);
SELECT last_insert_rowid()",
                    user.FirstName,
                    user.LastName,
                    user.Blocked,
                    user.InsertedByOperatorId))
                    return user.UserId = (long)c.ExecuteScalar();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Changes only the names and the blocked flag, and returns false when no row has
        /// user.UserId; there is no deleted filter, so deleted users are updated too.
        /// </summary>
        public bool UpdateUser(User user)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE user SET
    firstName = ?,
    lastName = ?,
    blocked = ?
WHERE userId = ?;
SELECT changes()",
                    user.FirstName,
                    user.LastName,
                    user.Blocked,
                    user.UserId))

                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the nine columns in the order of the SELECT lists above.
        /// </summary>
        private static User ReadUser(SqlReader reader)
        {
            var user = new User();
            reader.Read(out user.UserId);
            reader.Read(out user.FirstName);
            reader.Read(out user.LastName);
            reader.Read(ref user.Blocked);
            reader.Read(ref user.InsertedTime);
            reader.Read(out user.InsertedByOperatorId);
            reader.Read(ref user.DeletedTime);
            reader.Read(out user.DeletedByOperatorId);
            reader.Read(ref user.Deleted);

            return user;
        }

        /// <summary>
        /// When the id column is null, returns false with user left null and reads no further
        /// columns.
        /// </summary>
        internal static bool TryReadUser(SqlReader reader, out User user)
        {
            user = null;
            reader.Read(out long? userId);
            if (userId.HasValue)
            {
                user = new User { UserId = userId.Value };
                reader.Read(out user.FirstName);
                reader.Read(out user.LastName);
                reader.Read(ref user.Blocked);
                reader.Read(ref user.InsertedTime);
                reader.Read(out user.InsertedByOperatorId);
                reader.Read(ref user.DeletedTime);
                reader.Read(out user.DeletedByOperatorId);
                reader.Read(ref user.Deleted);
            }
            return userId.HasValue;
        }
    }
}
