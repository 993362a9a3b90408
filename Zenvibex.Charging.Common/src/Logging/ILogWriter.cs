/*
 * Internal contract for writing log lines at a settable level and closing the logger with a
 * reason.
 */
namespace Zenvibex.Charging.Common.Logging
{
    interface ILogWriter
    {
        void CloseLogger(string reason);
        LoggingLevel LoggingLevel { get; set; }
        void Write(string line);
    }
}
