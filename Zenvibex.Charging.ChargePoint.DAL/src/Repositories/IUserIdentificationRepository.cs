using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Repository interface for user identifications.
    /// </summary>
    public interface IUserIdentificationRepository
    {
        /// <summary>
        /// Clear the authorization cache of the user identification repository - remove all stored user identifications.
        /// </summary>
        void ClearUserIdentificationCache();

        /// <summary>
        /// Delete a specific user identification.
        /// </summary>
        /// <param name="userIdentificationId">The ID of the user identification to be deleted.</param>
        /// <param name="deletedByOperatorId">The operator that performed the deletion. Use <see langword="null"/> to represent the system.</param>
        /// <returns>True if user identification was deleted; false otherwise.</returns>
        bool DeleteUserIdentification(long userIdentificationId, long? deletedByOperatorId = null);

        /// <summary>
        /// Retrieve a user identification.
        /// </summary>
        /// <param name="userIdentificationId">ID of the user identification to be retrieved.</param>
        /// <returns>The specified user identification; <see langword="null"/> if not found.</returns>
        UserIdentification GetUserIdentification(long userIdentificationId);

        /// <summary>
        /// Retrieve a list of user identifications matching the specified criteria.
        /// </summary>
        /// <param name="userId">If set only return entries for the specified user account.</param>
        /// <param name="userIdentificationType">If set only return entries of the specified type.</param>
        /// <param name="userIdentificationSource">If set only return entries from the specified source.</param>
        /// <param name="userIdentificationStatus">If set only return entries in the specified status.</param>
        /// <param name="identificationCode">If set only return entries for a specific user identification code.</param>
        /// <param name="number">If set only return entries for a specifc user identification number.</param>
        /// <param name="startTime">If set only return entries for validity periods that start later than or equal to this time instant.</param>
        /// <param name="skipDeleted">Skip deleted</param>
        /// <returns>A list of user identification that match the given criteria.</returns>
        IList<UserIdentification> ListUserIdentifications(Option<long> userId = default(Option<long>),
            Option<UserIdentificationType> userIdentificationType = default(Option<UserIdentificationType>),
            Option<UserIdentificationSource> userIdentificationSource = default(Option<UserIdentificationSource>),
            Option<UserIdentificationStatus> userIdentificationStatus = default(Option<UserIdentificationStatus>),
            Option<string> identificationCode = default(Option<string>),
            Option<string> number = default(Option<string>), Option<DateTime> startTime = default(Option<DateTime>),
            bool skipDeleted = false);

        /// <summary>
        /// Save a new local user identification to the DB.
        /// </summary>
        /// <param name="userIdentification">The user identification to be saved.</param>
        /// <returns>The ID of the user identification.</returns>
        long SaveLocalUserIdentification(UserIdentification userIdentification);

        /// <summary>
        /// Update information of an existing local user identification.
        /// </summary>
        /// <param name="userIdentification">The user identification to be updated.</param>
        /// <returns>True if the user identification was updated; false otherwise.</returns>
        bool UpdateLocalUserIdentification(UserIdentification userIdentification);

        /// <summary>
        /// Delete all user identification of type whitelist.
        /// </summary>
        void DeleteUserIdentificationWhiteList();

        /// <summary>
        /// Updates local list version from server, that indicates version of authorization lists.
        /// </summary>
        void GetLocalListVersionUserIdentification();
    }
}
