/*
 * Accepts any beeping mode and does nothing, so no sound is ever produced.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    internal class Beeper : IBeeper
    {
        public void Beep(BeepingMode mode)
        {
        }
    }
}
