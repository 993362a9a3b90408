/*
 * Raises ServiceWindowActive and ServiceWindowInactive to subscribers, sends a system shutdown
 * carrying a stop reason, and is controlled with Start and Stop.
 */
using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Common.ServiceWindowComm
{
    public interface IServiceWindowCommunicator
    {
        event EventHandler ServiceWindowActive;
        event EventHandler ServiceWindowInactive;
        
        void SendSystemShutdown(ChargePointStopReason reason);
        
        void Start();
        void Stop();
    }
}
