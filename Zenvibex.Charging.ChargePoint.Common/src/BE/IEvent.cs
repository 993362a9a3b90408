/*
 * Marker for queued events; each carries a settable integer EventId.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public interface IEvent
    {
        int EventId { get; set; }
    }
}
