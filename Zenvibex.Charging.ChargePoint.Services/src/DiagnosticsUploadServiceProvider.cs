/*
 * Hands out one shared diagnostics upload service, built on first request with the shared
 * diagnostic event queue. Building uses double-checked locking, so later calls skip the lock.
 * SetForTest swaps in a replacement and Reset clears it, so the next GetService builds a new one.
 */
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// Factory class that provides a DiagnosticsUploadService instance.
    /// </summary>
    public static class DiagnosticsUploadServiceProvider
    {
        private static readonly object _lockThis = new();
        private static IDiagnosticsUploadService? _instance;

        /// <summary>
        /// Returns an instance of the DiagnosticsUploadService class.
        /// </summary>
        public static IDiagnosticsUploadService GetService()
        {
            if (_instance is null)
            {
                lock (_lockThis)
                {
                    if (_instance is null)
                    {
                        // A new service starts its status stopwatch here, so StatusDuration counts
                        // from this first GetService call.
                        _instance = new DiagnosticsUploadService(DiagnosticEventQueueProvider.GetQueue());
                    }
                }
            }

            return _instance;
        }

        public static void SetForTest(IDiagnosticsUploadService instance)
        {
            lock (_lockThis)
            {
                _instance = instance;
            }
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
