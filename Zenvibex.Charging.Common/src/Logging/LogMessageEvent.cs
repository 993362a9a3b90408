/*
 * Event data carrying one log message and its logging level.
 */
using System;

namespace Zenvibex.Charging.Common.Logging {
    public class LogMessageEvent : EventArgs {
        public string Message { get; set; }
        public LoggingLevel LoggingLevel { get; set; }
    }
}
