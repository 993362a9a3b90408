/*
 * Implements IEnergyMeter without a meter: each reading returns a default-constructed value paired
 * with DataQuality.NoCommunication, PollEvent yields no events, version and serial number read
 * "N/A", both resets and SaveMeterValue report success without doing anything, and SetMeterAddress
 * reports failure. The zeroed readings carry no measurement; the quality flag is what marks them.
 */
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    ///     A dummy that tells everyone that power meter is not operational
    /// </summary>
    internal class NullEnergyMeter : IEnergyMeter
    {
        /// <summary>
        /// Reported as DummyPowerMeter, so callers can tell this meter from a real one by its type.
        /// </summary>
        public MeterType MeterType => MeterType.DummyPowerMeter;

        public void Dispose()
        {
        }

        public InternalEvent PollEvent()
        {
            return null;
        }

        public (Phase3Total, DataQuality) GetActivePower()
        {
            return (new Phase3Total(), DataQuality.NoCommunication);
        }

        public (Phase3N, DataQuality) GetCurrent()
        {
            return (new Phase3N(), DataQuality.NoCommunication);
        }

        public string GetDriverVersion()
        {
            return "N/A";
        }

        public string GetSerialNumber()
        {
            return "N/A";
        }

        public (float, DataQuality) GetFrequency()
        {
            return (0, DataQuality.NoCommunication);
        }

        public (Phase3TotalUL, DataQuality) GetMeterValue()
        {
            return (new Phase3TotalUL(), DataQuality.NoCommunication);
        }

        public (Phase3Total, DataQuality) GetPowerFactor()
        {
            return (new Phase3Total(), DataQuality.NoCommunication);
        }

        public (Phase3, DataQuality) GetVoltage()
        {
            return (new Phase3(), DataQuality.NoCommunication);
        }

        public bool HardReset()
        {
            return true;
        }

        public bool SaveMeterValue(bool force)
        {
            return true;
        }

        public bool SoftReset()
        {
            return true;
        }

        public bool SetMeterAddress(int evseId)
        {
            // Unlike the reset and save methods this returns false, as no address is stored
            // anywhere.
            return false;
        }
    }
}
