/*
 * Prints each line to the console, one at a time under a lock, so lines from concurrent threads do
 * not interleave.
 */
using System;

namespace Zenvibex.Charging.Common.Logging
{
    /// <summary>
    /// Writes each line to standard output.
    /// </summary>
    internal class ConsoleLogWriter : ILogWriter
    {
        private readonly object _lock = new object();

        public ConsoleLogWriter(LoggingLevel loggingLevel)
        {
            LoggingLevel = loggingLevel;
        }

        public LoggingLevel LoggingLevel { get; set; }

        public void CloseLogger(string reason)
        {
            // The closing note is printed as a bare line, without the LogUtil format.
            Write("Log closed: " + reason);
        }

        public void Write(string line)
        {
            lock (_lock)
            {
                Console.WriteLine(line);
            }
        }
    }
}
