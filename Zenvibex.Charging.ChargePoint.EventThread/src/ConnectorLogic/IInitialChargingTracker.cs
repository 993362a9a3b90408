/*
 * Contract for InitialChargingTracker: CurrentDetected starts a timed phase, and
 * HasInitialChargingFinished reports its end from an event batch.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal interface IInitialChargingTracker
    {
        void Reset();
        void CurrentDetected();
        bool HasInitialChargingFinished(List<InternalEvent> events);
        bool IsInitialChargingRunning { get; }
    }
}
