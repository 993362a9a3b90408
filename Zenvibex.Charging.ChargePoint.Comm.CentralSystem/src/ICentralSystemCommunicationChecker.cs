/*
 * Declares a communication checker: it is initialized with a has-communication callback, started
 * and stopped, and told of responses and charging stops.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    interface ICentralSystemCommunicationChecker
    {
        void Initialize(Func<bool> hasCommunicationFunc);
        void Start();
        void Stop();
        void ResponseReceived();
        void ChargingStopped();
    }
}
