/*
 * Switches the display backlight LED between off, on and a repeating pattern by sending text
 * commands through the privilege helper. Every failure is logged and swallowed, so callers get no
 * exception from these methods and cannot tell whether the LED changed.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Gui.Presenter
{
    public static class Backlight
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly IPrivilegeHelper _privilegeHelper = PrivilegeHelperProvider.Instance;

        /// <summary>
        /// Comma-separated values inserted unchanged into the pattern command built by SetBlinking.
        /// </summary>
        private const string Pattern =
"125,17,125,17,124,16,122,17,120,17,118,16,115,17,111,17,107,16,103,17,99,17,94,16,89,17,83,17,78,16,72,17," +
"66,17,60,16,53,17,47,17,41,16,35,17,30,17,24,16,19,17,14,17,10,16,7,17,4,17,1,16,0,6000,1,17,4,17,7,16,10," +
"17,14,17,19,16,24,17,30,17,35,16,41,17,47,17,53,16,60,17,66,17,72,16,78,17,83,17,89,16,94,17,99,17,103,16,107," +
"17,111,17,115,16,118,17,120,17,122,16,124,17,125,17,125,16";

        public static void SetOff()
        {
            try
            {
                _privilegeHelper.SetLed("backlight none");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Cannot turn off backlight");
            }
        }

        public static void SetOn()
        {
            try
            {
                _privilegeHelper.SetLed("backlight default-on");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Cannot turn on backlight");
            }
        }

        public static void SetBlinking()
        {
            try
            {
                // The whole pattern goes out in one command string, so a failure leaves the
                // previous backlight state in place.
                _privilegeHelper.SetLed($"backlight pattern pattern {Pattern} state 1");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Cannot set up backlight blinking");
            }
        }
    }
}
