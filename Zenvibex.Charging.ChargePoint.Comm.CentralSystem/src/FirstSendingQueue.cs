/*
 * Event queue of CallInfo items that CommHandler's first-send thread drains, built with
 * base(true).
 */
using Zenvibex.Charging.ChargePoint.Common;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    internal class FirstSendingQueue : EventQueue<CallInfo>
    {
        public FirstSendingQueue()
            : base(true)
        {
        }
    }
}
