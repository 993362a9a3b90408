/*
 * Queue of IEvent items; WaitForEvent returns an Option, so a wait can end without an event.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public interface IEventQueue<T> : IDisposable where T : IEvent
    {
        void Cancel();
        T[] ToArray();
        void Enqueue(T item);
        Option<T> WaitForEvent();
    }
}
