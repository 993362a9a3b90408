/*
 * Lazily creates one shared FIFO of GUI trigger events that holds up to 20 before Add blocks.
 * Reset discards the reference, so the next Get builds a fresh empty queue while earlier callers
 * keep the old one.
 */
using System.Collections.Concurrent;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class GuiEventQueueProvider
    {
        private static readonly object _lockThis = new object();
        private static BlockingCollection<GuiTriggerEvent> _instance = null;

        public static BlockingCollection<GuiTriggerEvent> Get()
        {
            lock (_lockThis)
            {
                if (_instance == null)
                {
                    _instance = new BlockingCollection<GuiTriggerEvent>(new ConcurrentQueue<GuiTriggerEvent>(), 20);
                }
            }
            return _instance;
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _instance = null;
            }
        }
    }
}
