/*
 * Checks the event-based log writer. A logger is created before LoggerFactory.Configure and must
 * still follow the configured Info level. Lowering the level to Debug at run time must let debug
 * lines through. A bad format string must become a logged FormatException line and set HasIssues
 * rather than throw.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;
using Zenvibex.Charging.Common.Logging;

namespace Common.Tests
{
    /// <summary>
    /// The Global collection runs these tests one at a time, since LoggerFactory is configured
    /// through static calls.
    /// </summary>
    [Collection("Global")]
    public class LoggingTests
    {
        [Fact]
        public void EventWriterGetsFormattedLinesAtOrAboveLevel()
        {
            // Made before Configure, as static logger fields are.
            var log = LoggerFactory.CreateLogger("Mod");
            LoggerFactory.Configure("Test", LoggingLevel.Info, LoggerFactory.WriterType.Event);
            var lines = new List<string>();
            // Only lines tagged [Mod] are kept, so output from other loggers cannot change the
            // count.
            LoggerFactory.SubscribeToLogEvents((_, e) => { if (e.Message.Contains("[Mod]")) lines.Add(e.Message); });

            log.Info("hello {0}", 5);
            // Below Info, so it is dropped; it is the only one of the four calls not counted.
            log.Debug("hidden");
            LoggerFactory.SetLogLevel(LoggingLevel.Debug);
            log.Debug("shown");
            // "{1}" with a single argument is out of range; the line is expected to report a
            // FormatException instead of throwing.
            log.Warn("bad {1}", 1);

            Assert.Equal(3, lines.Count);
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d: INFO \[[^\]]+\] \[Mod\] - hello 5$"), lines[0]);
            Assert.EndsWith("[Mod] - shown", lines[1]);
            Assert.EndsWith("FormatException: \"bad {1}\"", lines[2]);
            Assert.True(log.HasIssues);
        }
    }
}
