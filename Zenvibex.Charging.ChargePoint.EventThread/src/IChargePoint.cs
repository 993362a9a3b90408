/*
 * Declares the public, disposable start/stop contract, where Stop takes a ChargePointStopReason,
 * plus a four-value running-state enum.
 */
using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal enum RunningState
    {
        Stopped,
        Starting,
        Started,
        Stopping
    }

    public interface IChargePoint : IDisposable
    {
        void Start();
        void Stop(ChargePointStopReason reason);
    }
}
