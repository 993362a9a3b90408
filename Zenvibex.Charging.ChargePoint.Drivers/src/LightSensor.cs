/*
 * Light sensor driver that reports version N/A and throws NotImplementedException whenever a
 * measurement is requested.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class LightSensor : ILightSensor
    {
        public string GetDriverVersion()
        {
            return "N/A";
        }

        public int GetMeasurement()
        {
            throw new NotImplementedException();
        }
    }
}
