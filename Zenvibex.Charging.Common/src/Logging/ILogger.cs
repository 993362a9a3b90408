using System;

namespace Zenvibex.Charging.Common.Logging
{
    /// <summary>
    /// Logger for one module. Messages are formatted with string.Format and the arguments.
    /// </summary>
    public interface ILogger
    {
        LoggingLevel LoggingLevel { get; }

        /// <summary>
        /// Set when anything at warning level or above, or an exception, was logged.
        /// </summary>
        bool HasIssues { get; set; }

        void Verbose(string message, params object[] args);
        void Debug(string message, params object[] args);
        void Info(string message, params object[] args);
        void Notice(string message, params object[] args);
        void Warn(string message, params object[] args);
        void Error(string message, params object[] args);
        void Fatal(string message, params object[] args);

        void Debug(Exception exception);
        void Error(Exception exception);

        void Debug(Exception exception, string message, params object[] args);
        void Verbose(Exception exception, string message, params object[] args);
        void Notice(Exception exception, string message, params object[] args);
        void Warn(Exception exception, string message, params object[] args);
        void Error(Exception exception, string message, params object[] args);
        void Fatal(Exception exception, string message, params object[] args);
    }
}
