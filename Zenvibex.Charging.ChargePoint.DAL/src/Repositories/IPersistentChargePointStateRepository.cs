using Zenvibex.Charging.ChargePoint.Common.PersistentState;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Repository for the charge point state that must survive a restart; Get returns null when
    /// nothing has been saved yet, so callers need a default state.
    /// </summary>
    public interface IPersistentChargePointStateRepository
    {
        /// <summary>
        /// Serializes the current persistent state of the charge point.
        /// </summary>
        /// <param name="persistentChargePointState"> the current persistent state</param>
        void Save(PersistentChargePointState persistentChargePointState);

        /// <summary>
        /// Deserializes the persistent charge point state.
        /// </summary>
        /// <returns> the last persistent state according to the serialized xml file 
        ///  or null if there is no xml file</returns>
        PersistentChargePointState Get();
    }
}
