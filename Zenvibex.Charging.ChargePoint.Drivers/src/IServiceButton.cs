/*
 * Declares a disposable service button that is polled for internal events.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IServiceButton : IDisposable
    {
        InternalEvent PollEvent();
    }
}
