/*
 * Holds the process-wide logging configuration and the single shared log writer handed to loggers
 * created here. The writer is built lazily, on first need, from the configured writer types. One
 * type is used directly, while several are grouped under a ComboLogWriter. Configure changes the
 * settings and forces a rebuild, with the writer created and swapped under _lockLogWriter.
 * CreateLogger hands out module-named loggers around the writer, unless a test logger is set,
 * which then replaces them all.
 */
using System;
using System.Diagnostics;

namespace Zenvibex.Charging.Common.Logging {
    public static class LoggerFactory {
        private static readonly object _lockLogWriter = new object();

        private static string _application = "Log";
        /// <summary>
        /// Level given to writers when they are built, and pushed to the current one by
        /// SetLogLevel.
        /// </summary>
        private static LoggingLevel _logLevel = LoggingLevel.Verbose;
        private static ILogWriter _logWriter;
        private static ILogger _testLogger;
        /// <summary>
        /// Console-only until Configure says otherwise.
        /// </summary>
        private static WriterType[] _writerTypes = new[] { WriterType.Console };
        private static Action<int> _reportFlashFull = DefaultFlashFullReporting;

        /// <summary>
        /// Values are powers of two, but the factory takes them as an array and builds one writer
        /// per entry, so a repeated type yields two writers.
        /// </summary>
        public enum WriterType {
            Console = 1,
            Event = 2,
            File = 4,
            Null = 8
        }

        /// <summary>
        /// Set global logging config
        /// </summary>
        public static void Configure(string applicationName, LoggingLevel loggingLevel, WriterType[] writerTypes, Action<int> reportFlashFull) {
            // A writer built before Configure (by a logger created early, e.g. in a static field)
            // is closed and rebuilt from the configured types; loggers look up the current writer
            // on each write.
            SetLogLevel(loggingLevel);
            lock (_lockLogWriter) {
                _application = applicationName;
                _writerTypes = writerTypes;
                _reportFlashFull = reportFlashFull;
                // Closing and clearing inside the lock means the next EnsureLogWriter, below or
                // from any thread, rebuilds from the new settings.
                _logWriter?.CloseLogger("Reconfigured");
                _logWriter = null;
            }
            EnsureLogWriter();
        }

        /// <summary>
        /// These overloads wrap a single type in a one-element array and/or supply the default
        /// flash-full reporter.
        /// </summary>
        public static void Configure(string applicationName, LoggingLevel loggingLevel, WriterType writerType, Action<int> reportFlashFull) {
            Configure(applicationName, loggingLevel, new[] { writerType }, reportFlashFull);
        }

        public static void Configure(string applicationName, LoggingLevel loggingLevel, WriterType[] writerTypes) {
            Configure(applicationName, loggingLevel, writerTypes, DefaultFlashFullReporting);
        }

        public static void Configure(string applicationName, LoggingLevel loggingLevel, WriterType writerType) {
            Configure(applicationName, loggingLevel, new[] { writerType }, DefaultFlashFullReporting);
        }

        /// <summary>
        /// Default flash-full reaction: print the remaining free bytes on the console.
        /// </summary>
        private static void DefaultFlashFullReporting(int freeBytes) {
            Console.WriteLine("Flash full. Only {0} bytes remaining.", freeBytes);
        }

        /// <summary>
        /// Get a logger instance for a given module.
        /// </summary>
        public static ILogger CreateLogger(string moduleName) {
            // A test logger, once set, is returned for every module name, as one shared instance.
            if (_testLogger != null) return _testLogger;
            EnsureLogWriter();
            return new Logger(_logWriter, moduleName);
        }

        /// <summary>
        /// Get a logger instance for the calling class.
        /// </summary>
        public static ILogger CreateLogger() {
            try {
                // After skipping this method's frame, frame 0 is the caller; its declaring class's
                // simple name becomes the module name.
                var className = new StackTrace(1, false).GetFrame(0).GetMethod().DeclaringType.Name;
                return CreateLogger(className);
            } catch {
                // Any failure resolving the caller or creating the logger yields a logger that
                // discards everything instead of throwing.
                return new NullLogger();
            }
        }

        private static void EnsureLogWriter()
        {
            // The unlocked check skips the lock once a writer exists; the second check inside
            // stops two racing threads from each building one.
            if (_logWriter == null)
            {
                lock(_lockLogWriter)
                {
                    if (_logWriter == null)
                    {
                        // Any failure while building, including a null type array, falls back to a
                        // writer that discards output.
                        try
                        {
                            // Create a combo if we've been asked for more than 1 log writer
                            ComboLogWriter combo = null;
                            // With one type the writer is assigned directly. With several, the
                            // combo is published in _logWriter once all its children are added.
                            if (_writerTypes.Length > 1)
                            {
                                combo = new ComboLogWriter();
                            }

                            // An empty array runs no iteration and leaves _logWriter null.
                            foreach (var type in _writerTypes)
                            {
                                // Every build announces each writer type on the console directly,
                                // bypassing the logger.
                                Console.WriteLine("*** NEW LOG WRITER: " + type.ToString());

                                // Create the new log writer
                                ILogWriter newLogWriter;
                                switch (type)
                                {
                                    case WriterType.Console:
                                        newLogWriter = new ConsoleLogWriter(_logLevel);
                                        break;

                                    case WriterType.Event:
                                        newLogWriter = new EventLogWriter(_logLevel);
                                        break;

                                    case WriterType.File:
                                        newLogWriter = CreateFileLogWriter();
                                        break;

                                    case WriterType.Null:
                                        newLogWriter = new NullLogWriter();
                                        break;

                                    // Unrecognised values fall back to the console writer.
                                    default:
                                        newLogWriter = new ConsoleLogWriter(_logLevel);
                                        break;
                                }

                                // Set it
                                if (combo == null)
                                {
                                    _logWriter = newLogWriter;
                                }
                                else
                                {
                                    combo.Add(newLogWriter);
                                }
                            }
                            if (combo != null)
                            {
                                _logWriter = combo;
                            }

                        }
                        catch
                        {
                            _logWriter = new NullLogWriter();
                        }
                    }
                }
            }
        }

        private static ILogWriter CreateFileLogWriter()
        {
            try
            {
                // If the file writer can't be created, only this entry degrades to console output;
                // other writers in a combo are unaffected.
                return new FileLogWriter(_application, _logLevel, _reportFlashFull);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception while creating FileLogWriter:\n" + ex);
                Console.WriteLine("Using ConsoleLogWriter instead.");
                return new ConsoleLogWriter(_logLevel);
            }
        }

        internal static ILogWriter CurrentWriter {
            get {
                // Builds the writer on demand, so the result is null only when the type array was
                // empty.
                EnsureLogWriter();
                return _logWriter;
            }
        }

        public static void SubscribeToLogEvents(EventHandler<LogMessageEvent> handler) {
            EnsureLogWriter();
            var eventLogWriter = _logWriter as IEventLogWriter;
            // Only a writer implementing IEventLogWriter accepts subscriptions; otherwise this
            // throws.
            if (eventLogWriter == null) throw new ApplicationException("Current ILogWriter doesn't support subscribing to log events");
            // The handler stays on this writer instance; a later Configure builds a new writer
            // without it.
            eventLogWriter.NewLogMessage += handler;
        }

        public static void CloseLogWriter(string reason) {
            try {
                // Errors while closing are swallowed; the writer stays assigned, so
                // EnsureLogWriter won't build another.
                lock (_lockLogWriter)
                    if (_logWriter != null)
                        _logWriter.CloseLogger(reason);
            } catch { }
        }

        public static void SetLogLevel(LoggingLevel level) {
            // Written without the lock; writers built later take their level from here.
            _logLevel = level;
            if (_logWriter != null) _logWriter.LoggingLevel = level;
        }

        public static void SetTestLogger(ILogger logger) {
            // Only loggers created afterwards receive it; existing loggers keep what they had.
            _testLogger = logger;
            Console.WriteLine("*** USING TEST LOGGER");
        }

        public static void Reset() {
            // Clears the test logger only; the writer configuration is left unchanged.
            _testLogger = null;
        }
    }
}
