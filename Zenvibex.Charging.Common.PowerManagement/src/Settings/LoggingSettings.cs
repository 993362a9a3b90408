/*
 * Holds the logging level, which the constructor sets to Trace for every new instance.
 */
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.Settings
{
    public class LoggingSettings
    { 
        [RestartRequired]
        public LoggingLevel LoggingLevel { get; set; }

        public LoggingSettings()
        {
            LoggingLevel = LoggingLevel.Trace;
        }
    }
}
