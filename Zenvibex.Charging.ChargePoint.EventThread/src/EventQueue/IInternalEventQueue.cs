/*
 * Extends IInternalEventQueueAccess with Stop, Dispose and a Cancelled flag. WaitForEvent takes a
 * timeout in milliseconds and returns an Option that may hold no event.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread.EventQueue
{
    internal interface IInternalEventQueue: IInternalEventQueueAccess, IDisposable
    {
        bool Cancelled { get; }
        Option<InternalEvent> WaitForEvent(int ms);
        void Stop();
    }
}
