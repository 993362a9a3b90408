/*
 * Immutable internal event holding one EVSE id, fixed at construction, with no other data.
 */
namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    public class EnergyMeterCommReestablishedInternalEvent : InternalEvent
    {
        public int EvseId { get; }

        public EnergyMeterCommReestablishedInternalEvent(int evseId)
        {
            EvseId = evseId;
        }
    }
}
