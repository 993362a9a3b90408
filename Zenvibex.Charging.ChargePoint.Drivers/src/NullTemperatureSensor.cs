
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    ///     A dummy that tells everyone that temperature sensor is not operational
    /// </summary>
    internal class NullTemperatureSensor : ITemperatureSensor
    {
        public string GetDriverVersion()
        {
            return "";
        }

        public (float, DataQuality) GetTemperature()
        {
            return (0, DataQuality.NoCommunication);
        }
    }
}
