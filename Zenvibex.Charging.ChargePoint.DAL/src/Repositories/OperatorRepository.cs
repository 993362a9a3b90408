/*
 * Operator accounts have two stores here: a settings-backed one for all reads and writes, and a
 * read-only view of the older database table. The factory returns one or the other.
 * OperatorFileRepository runs every call under one static lock: it takes the list from
 * ChargePointSettingsProvider.Settings, edits it in place, then writes the whole settings back
 * through Save. Operators cross its boundary only as copies. OperatorDbRepository turns operator
 * rows into Operator objects column by column, and every write or login on it throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class OperatorRepositoryFactory
    {
        /// <summary>
        /// Operators are kept in the settings (Operations_OperatorsSettings file) since database
        /// version 2.
        /// </summary>
        public static IOperatorRepository Create()
        {
            return new OperatorFileRepository();
        }

        /// <summary>
        /// The operator table of databases before version 2, read once by upgrade 1 to 2.
        /// </summary>
        public static IOperatorRepository CreateOldDbRepository()
        {
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new OperatorDbRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }
    }

    /// <summary>
    /// Thrown when a save or update would give two undeleted operators the same email.
    /// </summary>
    public class DuplicatedOperatorException : ApplicationException
    {
        public DuplicatedOperatorException(string email) : base("Duplicated operator email: " + email) { }
    }

    /// <summary>
    /// Operators in ChargePointSettings.Operators, written through ChargePointSettingsProvider.
    /// Callers get copies, so changing a returned operator changes nothing until it is saved.
    /// </summary>
    public class OperatorFileRepository : IOperatorRepository
    {
        /// <summary>
        /// Static, so every instance shares it and two repositories cannot interleave their
        /// read-modify-save steps on the operator list.
        /// </summary>
        private static readonly object _lockThis = new object();

        public OperatorFileRepository()
        {
        }

        /// <summary>
        /// Replaces the stored operators with the given list (upgrade 1 to 2).
        /// </summary>
        public OperatorFileRepository(IList<Operator> operators)
        {
            lock (_lockThis)
            {
                var settings = ChargePointSettingsProvider.Settings;
                // Existing operators are dropped and the given ones are stored with their ids,
                // flags and times unchanged. No duplicate-email check runs here.
                settings.Operators = new OperatorsSettings();
                settings.Operators.AddRange(operators.Select(Copy));
                ChargePointSettingsProvider.Save(settings);
            }
        }

        public long? Authorize(string email, string plainPassword)
        {
            lock (_lockThis)
            {
                // Deleted and blocked operators cannot log in, and the email match ignores case.
                // An unknown email and a wrong password both give null.
                var op = Stored().FirstOrDefault(o => !o.Deleted && !o.Blocked && SameEmail(o.Email, email) && Utils.VerifyPassword(plainPassword, o.EncodedPassword));
                if (op == null)
                    return null;

                // op is the stored object, not a copy, so this changes the settings in memory and
                // every successful login saves the settings.
                op.LastLogin = DateTime.UtcNow;
                Save();
                return op.OperatorId;
            }
        }

        public bool DeleteOperator(long operatorId, long? deletedByOperatorId = null)
        {
            lock (_lockThis)
            {
                // Deletion only flags the operator, which stays in the list; deleting it a second
                // time returns false.
                var op = Stored().FirstOrDefault(o => o.OperatorId == operatorId && !o.Deleted);
                if (op == null)
                    return false;

                op.Deleted = true;
                op.DeletedTime = DateTime.UtcNow;
                op.DeletedByOperatorId = deletedByOperatorId;
                Save();
                return true;
            }
        }

        public Operator GetOperator(long operatorId)
        {
            lock (_lockThis)
            {
                // Unlike the update and delete calls, this also finds deleted operators.
                var op = Stored().FirstOrDefault(o => o.OperatorId == operatorId);
                return op == null ? null : Copy(op);
            }
        }

        public IList<Operator> ListOperators(bool skipDeleted = false)
        {
            lock (_lockThis)
            {
                // With skipDeleted false every operator is listed, including deleted ones; with
                // true, only operators whose Deleted flag is false.
                return Stored().Where(o => !skipDeleted || !o.Deleted).Select(Copy).ToList();
            }
        }

        public long SaveOperator(Operator @operator)
        {
            lock (_lockThis)
            {
                var stored = Stored();
                // Runs before the new id is set, so the caller's OperatorId is what excludes a
                // match from the check.
                CheckDuplicate(stored, @operator);
                // Deleted operators stay in the list and still count toward the maximum, so ids
                // are not reused: stored ids 1, 2 and 5 give 6, and an empty list gives 1. The
                // caller's object receives the id and insert time; the list holds a separate copy.
                @operator.OperatorId = stored.Count == 0 ? 1 : stored.Max(o => o.OperatorId) + 1;
                @operator.InsertedTime = DateTime.UtcNow;
                stored.Add(Copy(@operator));
                Save();
                return @operator.OperatorId;
            }
        }

        /// <summary>
        /// Writes email, password hash, role and blocked flag; returns false when no undeleted
        /// operator has the id.
        /// </summary>
        public bool UpdateOperator(Operator @operator)
        {
            lock (_lockThis)
            {
                var stored = Stored();
                var op = stored.FirstOrDefault(o => o.OperatorId == @operator.OperatorId && !o.Deleted);
                if (op == null)
                    return false;

                // The operator is matched against itself by id, so saving it with an unchanged
                // email passes.
                CheckDuplicate(stored, @operator);
                // EncodedPassword arrives already hashed, so a differing hash is taken as a
                // password change. DefaultOperator and the insert and delete fields keep their
                // stored values.
                if (op.EncodedPassword != @operator.EncodedPassword)
                    op.LastPasswordChange = DateTime.UtcNow;
                op.Email = @operator.Email;
                op.EncodedPassword = @operator.EncodedPassword;
                op.OperatorRole = @operator.OperatorRole;
                op.Blocked = @operator.Blocked;
                op.LinkedToUserId = @operator.LinkedToUserId;
                Save();
                return true;
            }
        }

        public bool UpdatePassword(long operatorId, string plainPassword)
        {
            lock (_lockThis)
            {
                var op = Stored().FirstOrDefault(o => o.OperatorId == operatorId && !o.Deleted);
                if (op == null)
                    return false;

                // Unlike UpdateOperator, this takes the plain password and hashes it here.
                op.EncodedPassword = Utils.HashPassword(plainPassword);
                op.LastPasswordChange = DateTime.UtcNow;
                Save();
                return true;
            }
        }

        private static OperatorsSettings Stored()
        {
            var settings = ChargePointSettingsProvider.Settings;
            // A missing list is replaced by an empty one in the settings held in memory. It
            // reaches storage only when a later write calls Save.
            return settings.Operators ??= new OperatorsSettings();
        }

        private static void Save()
        {
            // Writes the whole settings object, not only the operators.
            ChargePointSettingsProvider.Save(ChargePointSettingsProvider.Settings);
        }

        private static void CheckDuplicate(IEnumerable<Operator> stored, Operator @operator)
        {
            // Deleted operators free their email for reuse. For example, if "a@x" belongs only to
            // a deleted operator, a new operator may take it.
            if (stored.Any(o => !o.Deleted && o.OperatorId != @operator.OperatorId && SameEmail(o.Email, @operator.Email)))
                throw new DuplicatedOperatorException(@operator.Email);
        }

        private static bool SameEmail(string a, string b)
        {
            // OrdinalIgnoreCase makes "Admin@X" equal "admin@x", and two null emails compare
            // equal.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static Operator Copy(Operator o)
        {
            // Fields are copied one by one, so a field of Operator missing from this list is lost
            // on every read and save.
            return new Operator
            {
                OperatorId = o.OperatorId,
                Email = o.Email,
                EncodedPassword = o.EncodedPassword,
                OperatorRole = o.OperatorRole,
                LinkedToUserId = o.LinkedToUserId,
                DefaultOperator = o.DefaultOperator,
                LastPasswordChange = o.LastPasswordChange,
                LastLogin = o.LastLogin,
                Blocked = o.Blocked,
                InsertedTime = o.InsertedTime,
                InsertedByOperatorId = o.InsertedByOperatorId,
                DeletedTime = o.DeletedTime,
                DeletedByOperatorId = o.DeletedByOperatorId,
                Deleted = o.Deleted
            };
        }
    }

    /// <summary>
    /// Reads the operator table that databases before version 2 held; only the reads are kept,
    /// as the operators are written to the settings since.
    /// </summary>
    internal class OperatorDbRepository : RepositoryBase, IOperatorRepository
    {
        /// <summary>
        /// ReadOperator reads the columns by position, so this order and the order of its reads
        /// must stay the same.
        /// </summary>
        private const string SelectColumns = @"SELECT
    operatorId,
    email,
    encodedPassword,
    operatorRoleId,
    linkedToUserId,
    defaultOperator,
    lastPasswordChange,
    lastLogin,
    blocked,
    insertedTime,
    insertedByOperatorId,
    deletedTime,
    deletedByOperatorId,
    deleted
FROM operator";

        public OperatorDbRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        public Operator GetOperator(long operatorId)
        {
            // Errors are reported as database errors and then rethrown to the caller.
            try
            {
                using (var c = CreateCommand(SelectColumns + " WHERE operatorId = ?", operatorId))
                using (var r = c.ExecuteReader())
                    return r.Read() ? ReadOperator(r) : null;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public IList<Operator> ListOperators(bool skipDeleted = false)
        {
            try
            {
                // The deleted filter runs in SQL, so skipDeleted false returns every row.
                using (var c = CreateCommand(SelectColumns + (skipDeleted ? " WHERE deleted = 0" : "")))
                using (var r = c.ExecuteReader())
                {
                    var result = new List<Operator>();
                    while (r.Read())
                        result.Add(ReadOperator(r));
                    return result;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public long? Authorize(string email, string plainPassword) => throw ReadOnly();

        public bool DeleteOperator(long operatorId, long? deletedByOperatorId = null) => throw ReadOnly();

        public long SaveOperator(Operator @operator) => throw ReadOnly();

        public bool UpdateOperator(Operator @operator) => throw ReadOnly();

        public bool UpdatePassword(long operatorId, string plainPassword) => throw ReadOnly();

        private static NotSupportedException ReadOnly()
        {
            return new NotSupportedException("The operator table is only read by the upgrade; use OperatorRepositoryFactory.Create()");
        }

        /// <summary>
        /// Each Read takes the next column in SelectColumns order, so an added column needs a read
        /// at the same position.
        /// </summary>
        private static Operator ReadOperator(SqlReader reader)
        {
            var o = new Operator();
            reader.Read(out o.OperatorId);
            reader.Read(out o.Email);
            reader.Read(out o.EncodedPassword);
            reader.Read(out o.OperatorRole);
            reader.Read(out o.LinkedToUserId);
            reader.Read(out o.DefaultOperator);
            reader.Read(out o.LastPasswordChange);
            reader.Read(out o.LastLogin);
            reader.Read(out o.Blocked);
            reader.Read(out o.InsertedTime);
            reader.Read(out o.InsertedByOperatorId);
            reader.Read(out o.DeletedTime);
            reader.Read(out o.DeletedByOperatorId);
            reader.Read(out o.Deleted);
            return o;
        }
    }
}
