/*
 * Severity runs from None at 0 to Debug at 7; Trace equals Debug and adds no level.
 */
namespace Zenvibex.Charging.Common.Logging
{
    public enum LoggingLevel
    {
        None = 0,
        Fatal,
        Error,
        Warning,
        Notice,
        Info,
        Verbose,
        Debug,
        Trace = Debug
    }
}
