/*
 * Declares a light sensor returning one integer measurement per call.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface ILightSensor : IDriver
    {
        public int GetMeasurement();
    }
}
