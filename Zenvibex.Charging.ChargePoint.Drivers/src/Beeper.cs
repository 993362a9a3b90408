/*
 * Plays sounds by turning each BeepingMode into a comma-separated pattern string and sending it as
 * a beeper command through the privilege helper's SetLed call. None and any unlisted mode send
 * "0,0". Errors from the helper are logged and swallowed, so a failed beep never reaches the
 * caller.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using System;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class Beeper : IBeeper
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IPrivilegeHelper _privilegeHelper;

        public Beeper(IPrivilegeHelper privilegeHelper)
        {
            _privilegeHelper = privilegeHelper;
        }

        public void Beep(BeepingMode mode)
        {
            try
            {
                // Interpolated at the start of every group in the non-empty patterns, so changing
                // it changes all of them at once.
                const int Multiplier = 1;

                var pattern = mode switch
                {
                    BeepingMode.None => "0,0",
                    BeepingMode.Startup => $"{Multiplier},50,0,100,{Multiplier},50,0,100,{Multiplier},50,0,100,{Multiplier},50,0,100,{Multiplier},300,0,0,0",
                    BeepingMode.Swipe => $"{Multiplier},70,0,0,0",
                    BeepingMode.AcceptedBeep => $"{Multiplier},300,0,0,0",
                    BeepingMode.DeniedBeep => $"{Multiplier},100,0,50,{Multiplier},300,0,0,0",
                    BeepingMode.ChargingStarted => $"{Multiplier},100,0,100,{Multiplier},50,0,50,{Multiplier},50,0,100,{Multiplier},300,0,0,0",
                    BeepingMode.ChargingStopped => $"{Multiplier},300,0,50,{Multiplier},100,0,0,0",
                    BeepingMode.ServiceBeep => $"{Multiplier},1000,0,0,0",
                    _ => "0,0",
                };
                // The command sets the beeper's pattern and switches it on with state 1.
                _privilegeHelper.SetLed($"beeper pattern pattern {pattern} state 1");
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "Cannot beep");
            }
        }
    }
}
