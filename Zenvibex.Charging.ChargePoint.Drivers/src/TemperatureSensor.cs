/*
 * Reports a constant reading of 0 with Good data quality; TestMode has no effect and the driver
 * version is "N/A".
 */
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class TemperatureSensor : ITemperatureSensor
    {
        public string GetDriverVersion() => "N/A";

        public (float, DataQuality) GetTemperature() => (0, DataQuality.Good);

        public void TestMode(bool testMode)
        {
        }
    }
}
