/*
 * Logger that writes nothing but remembers, across all its instances, whether anything issue-level
 * was logged.
 */
using System;

namespace Zenvibex.Charging.Common.Logging
{
    public class NullLogger : ILogger
    {
        private static readonly object _issuesLock = new object();

        /// <summary>
        /// Static, so one warning through any NullLogger makes HasIssues true on all of them; only
        /// the setter clears it.
        /// </summary>
        private static bool _hasIssues;

        public LoggingLevel LoggingLevel => LoggingLevel.None;

        public bool HasIssues
        {
            get => _hasIssues;
            // Set under the lock, but read without it.
            set { lock (_issuesLock) { _hasIssues = value; } }
        }

        public void Verbose(string message, params object[] args){}
        public void Debug(string message, params object[] args){}
        public void Info(string message, params object[] args){}
        public void Notice(string message, params object[] args){}
        public void Warn(string message, params object[] args) { HasIssues = true; }
        public void Error(string message, params object[] args) { HasIssues = true; }
        public void Fatal(string message, params object[] args) { HasIssues = true; }
        public void Debug(Exception exception) { }
        public void Error(Exception exception) { HasIssues = true; }
        public void Debug(Exception exception, string message, params object[] args) { }
        /// <summary>
        /// Every exception overload except the Debug ones counts as an issue, including Verbose and
        /// Notice, whose message-only forms do not.
        /// </summary>
        public void Verbose(Exception exception, string message, params object[] args) { HasIssues = true; }
        public void Notice(Exception exception, string message, params object[] args) { HasIssues = true; }
        public void Warn(Exception exception, string message, params object[] args) { HasIssues = true; }
        public void Error(Exception exception, string message, params object[] args) { HasIssues = true; }
        public void Fatal(Exception exception, string message, params object[] args) { HasIssues = true; }
    }
}
