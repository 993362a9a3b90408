/*
 * Immutable internal event that carries only one EVSE id, set at construction.
 */
namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    public class EnergyMeterCommFailureInternalEvent : InternalEvent
    {
        public int EvseId { get; }

        public EnergyMeterCommFailureInternalEvent(int evseId)
        {
            EvseId = evseId;
        }
    }
}
