/*
 * Sends every log line, close and level change to the writers added so far. Each call takes a
 * snapshot of the list under the lock, so writers can be added while lines are being written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvibex.Charging.Common.Logging
{
    /// <summary>
    /// Passes each line to all its writers; subscribers get the events of the event writers in it.
    /// </summary>
    internal class ComboLogWriter : IEventLogWriter
    {
        private readonly List<ILogWriter> _writers = new List<ILogWriter>();
        private LoggingLevel _loggingLevel;

        public void Add(ILogWriter writer)
        {
            lock (_writers)
            {
                // The combo's level becomes that of the most recently added writer.
                _loggingLevel = writer.LoggingLevel;
                _writers.Add(writer);
            }
        }

        private ILogWriter[] Writers
        {
            get { lock (_writers) return _writers.ToArray(); }
        }

        public event EventHandler<LogMessageEvent> NewLogMessage
        {
            // Handlers attach only to event writers that were already added; a writer added after
            // subscribing does not get them.
            add { foreach (var w in Writers.OfType<IEventLogWriter>()) w.NewLogMessage += value; }
            remove { foreach (var w in Writers.OfType<IEventLogWriter>()) w.NewLogMessage -= value; }
        }

        public LoggingLevel LoggingLevel
        {
            get => _loggingLevel;
            set
            {
                _loggingLevel = value;
                // Setting the level pushes it to every writer.
                foreach (var w in Writers) w.LoggingLevel = value;
            }
        }

        public void CloseLogger(string reason)
        {
            foreach (var w in Writers) w.CloseLogger(reason);
        }

        public void Write(string line)
        {
            foreach (var w in Writers) w.Write(line);
        }
    }
}
