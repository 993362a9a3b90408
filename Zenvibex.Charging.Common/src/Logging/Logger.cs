/*
 * Each call first records whether it is an issue, then checks its level against the writer that
 * LoggerFactory currently shares. Only if the level passes does it format the line through
 * LogUtil, append any exception and hand the line to that writer. Loggers therefore follow a
 * writer replaced after they were made, and fall back to the one given at construction when none
 * is shared.
 */
using System;

namespace Zenvibex.Charging.Common.Logging
{
    /// <summary>
    /// Formats each message with LogUtil and passes it to the shared writer when the writer's
    /// level lets it through.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly ILogWriter _initialWriter;
        private readonly string _module;

        internal Logger(ILogWriter writer, string module)
        {
            _initialWriter = writer;
            _module = module;
        }

        /// <summary>
        /// The shared writer, which Configure may have replaced since this logger was made.
        /// </summary>
        private ILogWriter _writer => LoggerFactory.CurrentWriter ?? _initialWriter;

        /// <summary>
        /// Reports the level of the writer currently in use, not a level of its own.
        /// </summary>
        public LoggingLevel LoggingLevel => _writer.LoggingLevel;

        public bool HasIssues { get; set; }

        public void Verbose(string message, params object[] args) => Write(LoggingLevel.Verbose, null, message, args);
        public void Debug(string message, params object[] args) => Write(LoggingLevel.Debug, null, message, args);
        public void Info(string message, params object[] args) => Write(LoggingLevel.Info, null, message, args);
        public void Notice(string message, params object[] args) => Write(LoggingLevel.Notice, null, message, args);
        public void Warn(string message, params object[] args) => Write(LoggingLevel.Warning, null, message, args);
        public void Error(string message, params object[] args) => Write(LoggingLevel.Error, null, message, args);
        public void Fatal(string message, params object[] args) => Write(LoggingLevel.Fatal, null, message, args);

        public void Debug(Exception exception) => Write(LoggingLevel.Debug, exception, exception?.Message, null);
        public void Error(Exception exception) => Write(LoggingLevel.Error, exception, exception?.Message, null);

        public void Debug(Exception exception, string message, params object[] args) => Write(LoggingLevel.Debug, exception, message, args);
        public void Verbose(Exception exception, string message, params object[] args) => Write(LoggingLevel.Verbose, exception, message, args);
        public void Notice(Exception exception, string message, params object[] args) => Write(LoggingLevel.Notice, exception, message, args);
        public void Warn(Exception exception, string message, params object[] args) => Write(LoggingLevel.Warning, exception, message, args);
        public void Error(Exception exception, string message, params object[] args) => Write(LoggingLevel.Error, exception, message, args);
        public void Fatal(Exception exception, string message, params object[] args) => Write(LoggingLevel.Fatal, exception, message, args);

        private void Write(LoggingLevel level, Exception exception, string message, object[] args)
        {
            // && binds tighter than ||, so any level up to Warning sets HasIssues, and so does an
            // exception at any level but Debug. A Verbose call with an exception sets it; a Debug
            // call with one does not. This happens before the level filter, so messages that are
            // filtered out still count.
            if (level <= LoggingLevel.Warning || exception != null && level != LoggingLevel.Debug)
            {
                HasIssues = true;
            }
            // Read once, so the level check and the write use the same writer even if the shared
            // writer is replaced in between.
            var writer = _writer;
            // Messages with a level greater than the writer's level are dropped.
            if (level > writer.LoggingLevel) return;

            var line = LogUtil.GetLogLine(_module, LevelName(level), message, args);
            if (exception != null)
            {
                // The exception's full text, including its stack trace, goes on the lines after
                // the message.
                line += Environment.NewLine + exception;
            }
            writer.Write(line);
        }

        private static string LevelName(LoggingLevel level)
        {
            switch (level)
            {
                case LoggingLevel.Fatal: return "FATAL";
                case LoggingLevel.Error: return "ERROR";
                case LoggingLevel.Warning: return "WARN";
                case LoggingLevel.Notice: return "NOTICE";
                case LoggingLevel.Info: return "INFO";
                case LoggingLevel.Verbose: return "VERBOSE";
                // Debug and any value not listed above are printed as DEBUG.
                default: return "DEBUG";
            }
        }
    }
}
