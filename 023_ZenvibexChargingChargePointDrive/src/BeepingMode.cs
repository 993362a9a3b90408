using System.Device.Gpio;
using Zenvibex.CommonModules.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// Modes a beeper plays for startup, card swipes, authorization results, charging changes and
    /// service.
    /// </summary>
    public enum BeepingMode
    {
        Startup,
        Swipe,
        AcceptedBeep,
        DeniedBeep,
        ChargingStarted,
        ChargingStopped,
        ServiceBeep
    }
}
