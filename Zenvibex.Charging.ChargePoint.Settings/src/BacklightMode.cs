/*
 * Backlight behaviours; Blinks is an alias sharing Blinking's value, zero.
 */
namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum BacklightMode
    {
        Blinking,
        SteadyOn,
        SteadyOff,
        Blinks = Blinking
    }
}
