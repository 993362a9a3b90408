/*
 * Turns each written line into a NewLogMessage event; with no subscribers the line is lost, and
 * closing does nothing.
 */
using System;

namespace Zenvibex.Charging.Common.Logging
{
    /// <summary>
    /// Raises NewLogMessage for each line instead of storing it.
    /// </summary>
    internal class EventLogWriter : IEventLogWriter
    {
        public EventLogWriter(LoggingLevel loggingLevel)
        {
            LoggingLevel = loggingLevel;
        }

        public event EventHandler<LogMessageEvent> NewLogMessage;

        public LoggingLevel LoggingLevel { get; set; }

        public void CloseLogger(string reason) { }

        public void Write(string line)
        {
            // The event carries the writer's configured level, not the level the message was
            // logged at.
            NewLogMessage?.Invoke(this, new LogMessageEvent { Message = line, LoggingLevel = LoggingLevel });
        }
    }
}
