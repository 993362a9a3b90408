using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// DAL interface for commercial.
    /// </summary>
    public interface ICommercialRepository
    {
        /// <summary>
        /// Retrieves random image published by local management user.
        /// </summary>
        string GetRandomCommercialImage();

        /// <summary>
        /// Deletes specified advertisement data.
        /// </summary>
        /// <param name="commercialId">ID of the advertisement.</param>
        /// <param name="deletedByOperatorId">Operator that is responsible for deleting. Null represents system.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool DeleteCommercial(long commercialId, long? deletedByOperatorId = null);

        /// <summary>
        /// Fetches the specified advertisement.
        /// </summary>
        /// <param name="commercialId">ID of the specified advertisement</param>
        CommercialData GetCommercial(long commercialId);

        /// <summary>
        /// Fetches list of all avertiesements.
        /// </summary>
        IList<CommercialData> ListCommercials();

        /// <summary>
        /// Stores new advertisement data
        /// </summary>
        /// <param name="commercial">Advertisement to be added.</param>
        /// <returns>ID of the newly added advertisement.</returns>
        long SaveCommercial(CommercialData commercial);

        /// <summary>
        /// Performs advertisement update.
        /// </summary>
        /// <param name="commercial">New advertisement data.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool UpdateCommercial(CommercialData commercial);
    }
}
