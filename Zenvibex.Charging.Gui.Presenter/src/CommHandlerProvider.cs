/*
 * Lazily creates one process-wide CommHandler on the shared UI message queue and starts it on
 * first access; later accesses return that same started instance.
 */
using Zenvibex.Charging.Common.Comm;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal static class CommHandlerProvider
    {
        private static volatile CommHandler _instance;

        private static readonly object _lockThis = new();

        public static CommHandler Instance
        {
            get
            {
                // The lock makes creation and Start happen once even when threads race on first
                // access.
                lock (_lockThis)
                {
                    if (_instance == null)
                    {
                        _instance = new CommHandler(
                            new Server("http://localhost:37936/", "CommHandler", null),
                            UiMessageQueueProvider.Instance);
                        _instance.Start();
                    }

                    return _instance;
                }
            }
        }
    }
}
