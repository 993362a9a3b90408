/*
 * Declares the message sender: preparing a call, optionally forcing it into the queue, sending the
 * first queued call, and peeking at and resending queued calls. It also sends boot, limit-reached
 * and heartbeat messages; each operation reports a CallStatus, and the heartbeat also returns the
 * server time.
 */
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using System;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public interface IMessageSender
    {
        CallStatus Prepare(ICall call, bool forceQueue);
        CallStatus SendFirstQueued(ICall call);
        CallStatus SendLimitReachedNotification();
        ICall PeekQueued();
        CallStatus ResendQueued(ICall call);
        CallStatus SendBootNotification(ICall call);
        CallStatus SendHeartbeat(out DateTime serverTime);
        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);
        void StartWebsocketsCommunication();
        void StopWebsocketsCommunication();
    }
}
