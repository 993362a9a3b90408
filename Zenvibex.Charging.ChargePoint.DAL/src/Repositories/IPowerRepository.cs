using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Repository for persistent storage of <see cref="ConnectorPower"/> measurement samples.
    /// </summary>
    public interface IPowerRepository
    {
        /// <summary>
        /// Remove the oldest power samples so the remaining amount is <paramref name="numberLeft"/> (at most).
        /// </summary>
        /// <param name="numberLeft">The number of entries to be left in the DB.</param>
        void DeleteOld(int numberLeft);

        /// <summary>
        /// Retrieve a list of all measured connector power samples that have been previously stored to the DB.
        /// </summary>
        /// <param name="startTime">If set do not take into account power sample values below this time boundary.</param>
        /// <param name="endTime">If set do not take into account power sample values above this time boundary.</param>
        /// <param name="connectorId">If set do not take into account power sample values not matching the specified connector ID.</param>
        IList<ConnectorPower> ListPower(DateTime? startTime = null, DateTime? endTime = null, int? connectorId = null);

        /// <summary>
        /// Save a power sample to the DB.
        /// </summary>
        /// <param name="sample">The sample to be saved.</param>
        void SavePower(ConnectorPower sample);
    }
}
