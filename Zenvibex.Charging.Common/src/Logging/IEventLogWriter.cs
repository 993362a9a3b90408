/*
 * Log writer that also exposes an event carrying new log messages.
 */
using System;

namespace Zenvibex.Charging.Common.Logging
{
    interface IEventLogWriter : ILogWriter
    {
        event EventHandler<LogMessageEvent> NewLogMessage;
    }
}
