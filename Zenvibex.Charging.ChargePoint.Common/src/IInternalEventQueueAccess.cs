/*
 * Write-only access to the internal event queue: it can only enqueue.
 */
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public interface IInternalEventQueueAccess
    {
        void Enqueue(InternalEvent item);
    }
}
