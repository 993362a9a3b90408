/*
 * Converts between the Operator model and the record exchanged with the web client. FromModel
 * never carries a password out; ToModel passes a plain password from the client through
 * Utils.HashPassword, or leaves EncodedPassword null when none was given, so the caller can keep
 * the stored hash.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class webOperator
    {
        public long operatorId;
        public string email;
        public string password;
        public bool blocked;
        public OperatorRole operatorRole;

        public static webOperator FromModel(Operator value)
        {
            return new webOperator
            {
                operatorId = value.OperatorId,
                email = value.Email,
                password = null,
                operatorRole = value.OperatorRole,
                blocked = value.Blocked
            };
        }

        public Operator ToModel()
        {
            return new Operator
            {
                OperatorId = operatorId,
                Email = email,
                EncodedPassword = password == null ? null : Utils.HashPassword(password),
                OperatorRole = operatorRole,
                Blocked = blocked
            };
        }
    }
}
