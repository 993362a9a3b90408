using System;
using System.Threading;

namespace Zenvibex.Charging.Common.Logging {
    public static class LogUtil {
        public static string GetLogLine(string module, string level, string message, params object[] args)
        {
            // Prepare the log line
            string detail;
            // A null args array skips formatting, so braces in the message are kept literally.
            if (args == null) {
                detail = message;
            } else {
                // With mismatched placeholders, for example "{1}" with one arg, the line becomes
                // "FormatException: \"...\"" instead of throwing.
                try {
                    detail = string.Format(message, args);
                } catch (Exception exc) {
                    // Don't let an exception occured while formatting break the logger.
                    // In this case use the invalid message with appended args mismatch text.
                    detail = exc.GetType().Name + ": \"" + message + "\"";
                }
            }

            var threadName = Thread.CurrentThread.Name;
            // Unnamed threads show their managed id, for example "#7".
            if (string.IsNullOrEmpty(threadName)) {
                threadName = "#" + Thread.CurrentThread.ManagedThreadId;
            }

            var logLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + level + " [" + threadName + "] [" + module + "] - " + detail;

            return logLine;
        }
    }
}
