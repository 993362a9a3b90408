/*
 * Immutable internal event pairing an EVSE id with a text of lost phases, both set once at
 * construction.
 */
namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    public class PowerSupplyPhaseLostInternalEvent : InternalEvent
    {
        public int EvseId { get; }
        /// <summary>
        /// Kept exactly as passed in; nothing checks its format here.
        /// </summary>
        public string PhasesLost { get; }

        public PowerSupplyPhaseLostInternalEvent(int evseId, string phasesLost)
        {
            EvseId = evseId;
            PhasesLost = phasesLost;
        }
    }
}
