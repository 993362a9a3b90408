/*
 * Hands out one shared IGuiInformant, created lazily on the first request, and lets tests
 * substitute or clear it. GetInformant checks the field both before and inside the lock, so only
 * the first calls pay for locking. After Reset, the next GetInformant creates a fresh
 * GuiInformant.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread.Gui
{
    internal static class GuiInformantProvider
    {
        private static readonly object _lockThis = new object();

        private static IGuiInformant _guiInformant = null;

        /// <summary>
        /// Gets the GUI informant instance.
        /// </summary>
        public static IGuiInformant GetInformant()
        {
            if (_guiInformant == null)
            {
                lock (_lockThis)
                {
                    if (_guiInformant == null)
                    {
                        _guiInformant = new GuiInformant();
                    }
                }
            }

            return _guiInformant;
        }

        /// <summary>
        /// Sets the instance for tests.
        /// </summary>
        /// <param name="testGuiInformant">The test GUI informant.</param>
        public static void SetForTest(IGuiInformant testGuiInformant)
        {
            lock (_lockThis)
            {
                _guiInformant = testGuiInformant;
            }
        }

        public static void Reset()
        {
            lock (_lockThis)
            {
                _guiInformant = null;
            }
        }
    }
}
