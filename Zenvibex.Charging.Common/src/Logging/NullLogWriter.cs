/*
 * Log writer that discards every line and ignores closing.
 */
namespace Zenvibex.Charging.Common.Logging {
    /// <summary>
    /// Does nothing.
    /// </summary>
    internal class NullLogWriter : ILogWriter
    {
        public void CloseLogger(string reason){}

        /// <summary>
        /// Stored but never consulted.
        /// </summary>
        public LoggingLevel LoggingLevel { get; set; }

        public void Write(string line){}
    }
}
