/*
 * Declares fan control whose on and off calls report success.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IFan : IDriver
    {
        bool GetState();

        bool IsTurnedOn();

        bool TurnOff();

        bool TurnOn();
    }
}
