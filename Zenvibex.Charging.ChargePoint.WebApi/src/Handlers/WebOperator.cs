/*
 * Serves the operator endpoints and the login that the dispatcher calls. Reads, saves and deletes
 * go through one operator repository created with the handler. Every operator sent to the client
 * passes through webOperator.FromModel with its hash cleared, and saves pass the client's fields
 * through webOperator so that a plain password is hashed. Login checks the credentials with the
 * repository, then asks the given session manager for a token tied to the operator's id and role.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.WebApi.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using System.Linq;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Web operator accounts. Operator 1 is the default administrator and cannot be deleted,
    /// blocked or demoted.
    /// </summary>
    internal class WebOperator : RequestHandler, ILoginHandler
    {
        /// <summary>
        /// One repository instance serves all requests handled by this object.
        /// </summary>
        private readonly IOperatorRepository _operatorRepository = OperatorRepositoryFactory.Create();

        public HttpResponse Get(HttpRequest request, Query query)
        {
            // Without an id, every operator from ListOperators(true) is returned as an array.
            if (!query.IdAsLong.HasValue)
            {
                return BuildGetResponse(_operatorRepository.ListOperators(true).Select(o =>
                    {
                        // Clears the password hash before the record is sent to the client.
                        o.EncodedPassword = null;
                        return webOperator.FromModel(o);
                    })
                    .ToArray());
            }

            var dbOp = _operatorRepository.GetOperator(query.IdAsLong.Value);
            if (dbOp == null)
            {
                // An unknown id gives an empty GET response rather than an error.
                return BuildGetResponse();
            }

            dbOp.EncodedPassword = null;
            return BuildGetResponse(webOperator.FromModel(dbOp));
        }

        public HttpResponse Post(HttpRequest request, Query query)
        {
            Operator dbOp = null;
            string originalPassword = null;

            var operatorId = query.AsLong("operatorId");
            if (operatorId.HasValue)
            {
                dbOp = _operatorRepository.GetOperator(operatorId.Value);

                // The stored hash is kept so an update without a password does not erase it.
                originalPassword = dbOp?.EncodedPassword;
            }
            
            // An unknown or missing operatorId creates a new operator.
            dbOp ??= new Operator();

            // Starts from the stored operator, or a blank one, and lets query fields overwrite it
            // before converting back. FromModel leaves the password null, so only a password given
            // in the query is hashed into EncodedPassword.
            var op = query.FillObject(webOperator.FromModel(dbOp)).ToModel();

            // Example: posting only a new email for an existing operator gives a null hash here,
            // which is then replaced by the stored one.
            op.EncodedPassword ??= originalPassword;

            // The check uses the operatorId from the query and runs before any write, so a
            // rejected change leaves the record untouched.
            if (operatorId.HasValue && operatorId.Value == 1)//Cannot block nor degrade default operator
            {
                if (op.Blocked)
                    return BuildErrorResponse(1412, "Blocking default administrator is not allowed");

                if (op.OperatorRole != OperatorRole.Admin)
                    return BuildErrorResponse(1413, "Degrading default administrator is not allowed");
            }

            try
            {
                // Tries an update first and inserts when no record was updated.
                if (!_operatorRepository.UpdateOperator(op))
                {
                    _operatorRepository.SaveOperator(op);
                }
            }
            catch (DuplicatedOperatorException)
            {
                // A duplicate email from either the update or the insert ends here as error 1410.
                return BuildErrorResponse(1410, "Duplicated email");
            }

            // The saved operator is echoed back, and FromModel leaves its password empty.
            return BuildSuccessResponse(1, "webOperator", webOperator.FromModel(op));
        }

        public HttpResponse Delete(HttpRequest request, Query query)
        {
            if (!query.IdAsLong.HasValue)
            {
                return BuildErrorResponse(1401, "Missing ID");
            }

            if (query.IdAsLong.Value == 1)// Cannot delete default operator
            {
                return BuildErrorResponse(1411, "Deleting default administrator not allowed");
            }

            // DeleteOperator reports false when no record had that id.
            if (!_operatorRepository.DeleteOperator(query.IdAsLong.Value))
            {
                return BuildErrorResponse(1402, "Nonexistent ID");
            }
            
            return BuildSuccessResponse(1);
        }
        
        public HttpResponse PostChangePassword(HttpRequest request, Query query)
        {
            if (!query.IdAsLong.HasValue)
            {
                return BuildErrorResponse(1403, "Missing ID");
            }

            var newPassword = query["newPassword"];
            if (!newPassword.HasValue)
            {
                return BuildErrorResponse(1404, "Missing newPassword");
            }

            // The new password is passed to the repository exactly as received, and a false result
            // gives error 1405.
            if (!_operatorRepository.UpdatePassword(query.IdAsLong.Value, newPassword.Value))
            {
                return BuildErrorResponse(1405, "Update failed");
            }

            return BuildSuccessResponse(1);
        }
        
        public HttpResponse PostLogin(HttpRequest request, Query query, WebSessionManager sessionManager)
        {
            var email = query["email"];
            if (!email.HasValue)
            {
                return BuildErrorResponse(1406, "Missing email");
            }
            
            var password = query["password"];
            if (!password.HasValue)
            {
                return BuildErrorResponse(1407, "Missing password");
            }

            // Returns the operator id only when the credentials match.
            var opId = _operatorRepository.Authorize(email.Value, password.Value);
            if (!opId.HasValue)
            {
                return BuildErrorResponse(1408, "Invalid username or password");
            }

            // The operator is read again to get its role. A missing record after a successful
            // credential check is reported as error 1409.
            var op = _operatorRepository.GetOperator(opId.Value);
            if (op == null)
            {
                return BuildErrorResponse(1409, "Database error");
            }

            // The session token carries the operator's role for later authorization.
            var token = sessionManager.GetNewSessionId(opId.Value, op.OperatorRole);
            // The response carries the operator record without its password, plus the token the
            // client presents on later requests.
            return BuildSuccessResponse(0, "webOperator", webOperator.FromModel(op), "token", token);
        }
    }
}
