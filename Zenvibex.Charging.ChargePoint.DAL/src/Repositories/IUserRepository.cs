using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// DAL interface for CPstars accounts.
    /// </summary>
    public interface IUserRepository
    {
        /// <summary>
        /// Deletes specified user data.
        /// </summary>
        /// <param name="userId">ID of the user.</param>
        /// <param name="deletedByOperatorId">Operator that is responsible for deleting. Null represents system.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool DeleteUser(long userId, long? deletedByOperatorId = null);

        /// <summary>
        /// Fetches the specified user.
        /// </summary>
        /// <param name="userId">ID of the specified user</param>
        User GetUser(long userId);

        /// <summary>
        /// Fetches list of all users.
        /// </summary>
        /// <param name="skipDeleted">If set, soft-deleted users will be omitted.</param>
        IList<User> ListUsers(bool skipDeleted = false);

        /// <summary>
        /// Stores new user data
        /// </summary>
        /// <param name="user">User to be added.</param>
        /// <returns>ID of the newly added use.</returns>
        long SaveUser(User user);

        /// <summary>
        /// Performs user update.
        /// </summary>
        /// <param name="user">New user data.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool UpdateUser(User user);
    }
}
