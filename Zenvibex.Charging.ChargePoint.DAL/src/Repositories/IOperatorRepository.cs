using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// DAL interface for operators.
    /// </summary>
    public interface IOperatorRepository
    {
        /// <summary>
        /// Verifies specified credentials and provides operator ID.
        /// </summary>
        /// <param name="email">Operator's email.</param>
        /// <param name="plainPassword">Password to be verified.</param>
        /// <returns>ID of Operator if found; null if not.</returns>
        long? Authorize(string email, string plainPassword);

        /// <summary>
        /// Deletes specified operator data.
        /// </summary>
        /// <param name="operatorId">ID of the operator.</param>
        /// <param name="deletedByOperatorId">Operator that is responsible for deleting. Null represents system.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool DeleteOperator(long operatorId, long? deletedByOperatorId = null);

        /// <summary>
        /// Fetches the specified operator.
        /// </summary>
        /// <param name="operatorId">ID of the specified operator</param>
        Operator GetOperator(long operatorId);

        /// <summary>
        /// Fetches list of all operators.
        /// </summary>
        /// <param name="skipDeleted">If set, soft-deleted operators will be omitted.</param>
        IList<Operator> ListOperators(bool skipDeleted = false);

        /// <summary>
        /// Stores new operator data
        /// </summary>
        /// <param name="operator">Operator to be added.</param>
        /// <returns>ID of the newly added operator.</returns>
        long SaveOperator(Operator @operator);
        
        /// <summary>
        /// Performs operator update.
        /// </summary>
        /// <param name="operator">New operator data.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool UpdateOperator(Operator @operator);

        /// <summary>
        /// Updates password of the specified operator.
        /// </summary>
        /// <param name="operatorId">ID of the specified operator.</param>
        /// <param name="plainPassword">Non-cyphered password.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool UpdatePassword(long operatorId, string plainPassword);
    }
}
