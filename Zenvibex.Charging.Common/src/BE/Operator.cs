/*
 * Holds an operator account: login email, encoded password, role, optional user link, and insert
 * and delete audit fields.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    public class Operator
    {
        public long OperatorId;
        public string Email;
        public string EncodedPassword;
        public OperatorRole OperatorRole;
        public long? LinkedToUserId;
        public bool DefaultOperator;
        public DateTime? LastPasswordChange;
        public DateTime? LastLogin;
        public bool Blocked;
        public DateTime InsertedTime;
        public long? InsertedByOperatorId;
        /// <summary>
        /// Deleted is a plain flag, separate from the nullable DeletedTime and DeletedByOperatorId.
        /// </summary>
        public DateTime? DeletedTime;
        public long? DeletedByOperatorId;
        public bool Deleted;
    }
}
