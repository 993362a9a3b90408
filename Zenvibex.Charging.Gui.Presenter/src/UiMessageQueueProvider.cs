/*
 * Lazily creates one shared FIFO message queue under a lock. Its bound of 10 makes Add block while
 * ten messages wait unconsumed.
 */
using System.Collections.Concurrent;

namespace Zenvibex.Charging.Gui.Presenter
{
    using Zenvibex.Charging.Gui.Common;

    internal static class UiMessageQueueProvider
    {
        private static readonly object _lockThis = new object();
        private static BlockingCollection<UiMessage> _instance;

        public static BlockingCollection<UiMessage> Instance
        {
            get
            {
                lock (_lockThis)
                {
                    return _instance ?? (_instance = new BlockingCollection<UiMessage>(new ConcurrentQueue<UiMessage>(), 10));
                }
            }
        }
    }
}
