/*
 * Sets the static Model from the kernel command line, keeping G6P when that fails. Model starts as
 * G6P, so reads before Detect runs also see G6P.
 */
using System.IO;

using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common
{
    public static class ChargePointModelProvider
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public static ChargePointModel Model { get; set; } = ChargePointModel.G6P;

        public static void Detect()
        {
            try
            {
                foreach (var arg in File.ReadAllText("/proc/cmdline").Split(
                    new[] { ' ' },
                    System.StringSplitOptions.None))
                {
                    // The first matching token wins and returns before the warning below is
                    // logged.
                    switch (arg)
                    {
                        case "inch_model=g7":
                            Model = ChargePointModel.G7;
                            return;

                        case "inch_model=g6p":
                            Model = ChargePointModel.G6P;
                            return;
                    }
                }
            }
            catch
            {
            }

            // Reached when the file can't be read or no token matches; read errors are swallowed,
            // so this warning is the only sign.
            Model = ChargePointModel.G6P;
            _log.Warn("Cannot determine charger model, assuming G6+");
        }
    }
}
