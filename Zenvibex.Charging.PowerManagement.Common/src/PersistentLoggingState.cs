/*
 * Holds the persisted logging levels and a time-limited raise from the default to the temporary
 * level; reading the current level ends an expired raise.
 */
using System;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.PowerManagement.Common
{
    public class PersistentLoggingState
    {
        public LoggingLevel DefaultLevel = LoggingLevel.Info;
        public LoggingLevel TemporaryLevel = LoggingLevel.Debug;

        public bool TemporarilyIncrease = false;
        public DateTime EndOfTemporarilyIncreasedLogsUtc;

        public LoggingLevel CurrentLevel
        {
            get
            {
                // An expired deadline clears the flag, and a never-set deadline is
                // DateTime.MinValue, so the flag alone never raises the level.
                if (EndOfTemporarilyIncreasedLogsUtc < DateTime.UtcNow)
                {
                    TemporarilyIncrease = false;
                }

                if (TemporarilyIncrease == false) return DefaultLevel;
                return TemporaryLevel;
            }
        }

        public PersistentLoggingState Clone()
        {
            return (PersistentLoggingState) MemberwiseClone();
        }
    }
}
