/*
 * Holds a user's name, a blocked flag, and the same insert and delete audit fields as Operator.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    public class User
    {
        public long UserId;
        public string FirstName;
        public string LastName;
        public bool Blocked;
        public DateTime InsertedTime;
        public long? InsertedByOperatorId;
        public DateTime? DeletedTime;
        public long? DeletedByOperatorId;
        public bool Deleted;
    }
}
