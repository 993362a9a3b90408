/*
 * Command-line options read by the CommandLine parser. Each nullable option left out stays null,
 * so Program falls back to its defaults: Info level, file logging and a detected model.
 * UseFakeDrivers is false unless the flag is given.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using CommandLine;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal class Options
    {
        [Option('T', "logTarget", Required = false, Default = null, HelpText = "Log target: Console, Event, File, Null.")]
        public LoggerFactory.WriterType? LogTarget { get; set; }
        [Option('L', "logLevel", Required = false, Default = null, HelpText = "Log level: None, Fatal, Error, Warning, Notice, Info, Verbose, Debug.")]
        public LoggingLevel? LogLevel { get; set; }
        [Option('m', "model", Required = false, Default = null, HelpText = "G7 or G6P.")]
        public ChargePointModel? Model { get; set; }
        [Option('d', "useFakeDrivers", Required = false, HelpText = "Use fake drivers controllable through ws://host:37939/")]
        public bool UseFakeDrivers { get; set; }
    }
}
