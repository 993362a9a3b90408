/*
 * Abstracts a beeper that plays one BeepingMode pattern per call.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IBeeper
    {
        void Beep(BeepingMode mode);
    }
}
