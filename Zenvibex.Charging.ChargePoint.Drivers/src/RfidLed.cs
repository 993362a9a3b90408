/*
 * Sets up the RFID light-pipe LED once, in the constructor: for CTDC it passes a blink pattern to
 * IPrivilegeHelper.SetLed, for CTAC it does nothing, and any other model throws
 * ArgumentOutOfRangeException. That exception and any failure of SetLed are caught and logged, so
 * constructing the object does not fail. The class keeps no state afterwards.
 */
using System;
using System.Device.Gpio;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public class RfidLed : IRfidLed
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// The concatenation yields one compile-time constant; its comma-separated numbers go
        /// unchanged into the SetLed command text, so any edit has to keep that comma-separated
        /// form.
        /// </summary>
        private const string Pattern =
                "1,20,"
                + "3,20,"
                + "5,20,"
                + "7,20,"
                + "11,20,"
                + "15,20,"
                + "19,20,"
                + "24,20,"
                + "29,20,"
                + "35,20,"
                + "42,20,"
                + "48,20,"
                + "55,20,"
                + "62,20,"
                + "69,20,"
                + "76,20,"
                + "83,20,"
                + "89,20,"
                + "96,20,"
                + "101,20,"
                + "107,20,"
                + "112,20,"
                + "116,20,"
                + "120,20,"
                + "123,20,"
                + "125,20,"
                + "126,20,"
                + "127,20,"
                + "127,20,"
                + "126,20,"
                + "125,20,"
                + "123,20,"
                + "120,20,"
                + "116,20,"
                + "112,20,"
                + "107,20,"
                + "101,20,"
                + "96,20,"
                + "89,20,"
                + "83,20,"
                + "76,20,"
                + "69,20,"
                + "62,20,"
                + "55,20,"
                + "48,20,"
                + "42,20,"
                + "35,20,"
                + "29,20,"
                + "24,20,"
                + "19,20,"
                + "15,20,"
                + "11,20,"
                + "7,20,"
                + "5,20,"
                + "3,20,"
                + "1,20,"
                + "0,"
                + "3000";

        public RfidLed(ChargePointModel model, IPrivilegeHelper privilegeHelper)
        {
            try
            {
                switch (model)
                {
                    case ChargePointModel.CTAC:
                        break;
                    case ChargePointModel.CTDC:
                    {
                        // The command reads "lightpipe pattern pattern " followed by the whole
                        // Pattern and then " state 1".
                        privilegeHelper.SetLed($"lightpipe pattern pattern {Pattern} state 1");
                        break;
                    }
                    default:
                        // Thrown inside the try, so an unknown model is only logged by the catch
                        // below.
                        throw new ArgumentOutOfRangeException(nameof(model), model, null);
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Cannot set up RFID LED blinking");
            }
        }
    }
}
