/*
 * Declares the store of calls awaiting resend: peek, single and bulk enqueue, conditional pop,
 * retry-count updates, and deletion by session or message kind. It also trims status notifications
 * and raises a wake-up event.
 */
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public interface IResendingQueue
    {
        event EventHandler OnWakeUp;

        ICall Peek();
        void Enqueue(ICall call);
        void Enqueue(IEnumerable<ICall> call);
        bool PopIfEqual(ICall call);
        void UpdateNumRetries(ICall call);
        void DeleteSessionMessages(long chargingSessionId);
        void TrimStatusNotifications(int count);
        void DeleteStatusNotifications();
        void DeleteFirmwareStatusNotifications();
        void WakeUp();
    }
}
