/*
 * Declares a sensor returning a float temperature paired with its data quality.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface ITemperatureSensor : IDriver
    {
        (float, DataQuality) GetTemperature();
    }
}
