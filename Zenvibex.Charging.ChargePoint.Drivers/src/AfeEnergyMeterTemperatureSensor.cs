/*
 * Exposes an AfeEnergyMeter as a temperature sensor by forwarding the temperature and driver
 * version calls to it, so readings share the meter's calibration retry and fault results.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class AfeEnergyMeterTemperatureSensor : ITemperatureSensor
    {
        private readonly AfeEnergyMeter _energyMeter;

        public AfeEnergyMeterTemperatureSensor(AfeEnergyMeter energyMeter)
        {
            _energyMeter = energyMeter;
        }

        public string GetDriverVersion() => _energyMeter.GetDriverVersion();
        
        public (float, DataQuality) GetTemperature() => _energyMeter.GetTemperature();
    }
}
