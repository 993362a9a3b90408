/*
 * Holds the process-wide renderer behind a lock. Get returns null until CreateFrom has run, and a
 * later CreateFrom replaces the instance for all later callers.
 */
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal static class RendererProvider
    {
        private static readonly object _lockThis = new object();
        private static IRenderer _instance;

        public static void CreateFrom(IGuiThreadWorker guiThreadWorker, ChargePointModel model)
        {
            lock (_lockThis)
            {
                _instance = new Renderer(guiThreadWorker, model);
            }
        }

        public static IRenderer Get()
        {
            lock (_lockThis)
            {
                return _instance;
            }
        }
    }
}
