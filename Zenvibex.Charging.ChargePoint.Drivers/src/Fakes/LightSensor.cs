namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated light sensor that always measures 0.
    /// </summary>
    internal class LightSensor : ILightSensor
    {
        public string GetDriverVersion() => "0";

        public int GetMeasurement() => 0;
    }
}
