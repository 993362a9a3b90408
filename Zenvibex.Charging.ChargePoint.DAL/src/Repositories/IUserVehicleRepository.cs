using System.Collections.Generic;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// DAL interface for user's vehicle.
    /// </summary>
    public interface IUserVehicleRepository
    {
        /// <summary>
        /// Deletes specified user vehicle data.
        /// </summary>
        /// <param name="userId">ID of the user vehicle.</param>
        /// <param name="deletedByOperatorId">Operator that is responsible for deleting. Null represents system.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool DeleteUserVehicle(long userId, long? deletedByOperatorId = null);

        /// <summary>
        /// Fetches the specified user vehicle.
        /// </summary>
        /// <param name="userId">ID of the specified user vehicle</param>
        UserVehicle GetUserVehicle(long userId);

        /// <summary>
        /// Fetches list of all user vehicles.
        /// </summary>
        /// <param name="skipDeleted">If set, soft-deleted user vehicles will be omitted.</param>
        IList<UserVehicle> ListUserVehicles(bool skipDeleted = false);

        /// <summary>
        /// Stores new user vehicle data
        /// </summary>
        /// <param name="userVehicle">User vehicle to be added.</param>
        /// <returns>ID of the newly added user vehicle.</returns>
        long SaveUserVehicle(UserVehicle userVehicle);

        /// <summary>
        /// Performs user vehicle update.
        /// </summary>
        /// <param name="userVehicle">New user vehicle data.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool UpdateUserVehicle(UserVehicle userVehicle);
    }
}
