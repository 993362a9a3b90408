/*
 * Holds one process-wide IPMCommunicator, created lazily by GetInstance under a double-checked
 * lock. SetForTest replaces it, and Reset clears it so the next GetInstance builds a new
 * PMCommunicator.
 */
namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    public static class PMCommunicatorProvider
    {
        private static IPMCommunicator _instance;
        private static readonly object _lockThis = new object();

        public static IPMCommunicator GetInstance()
        {
            if (_instance == null)
                lock (_lockThis)
                    if (_instance == null)
                        _instance = new PMCommunicator();
            return _instance;
        }

        public static void SetForTest(IPMCommunicator instance)
        {
            lock (_lockThis)
                _instance = instance;
        }

        public static void Reset()
        {
            lock (_lockThis)
                _instance = null;
        }
    }
}
