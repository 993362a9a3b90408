using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// The Modbus TCP Algodue meter has no address or port in the settings, so nothing can be
    /// read from it: every reading reports NoCommunication.
    /// </summary>
    internal partial class AlgodueEnergyMeter
    {
        public string GetDriverVersion() => "N/A";

        public string GetSerialNumber() => "N/A";

        public bool SetMeterAddress(int evseId) => false;

        public (float, DataQuality) GetFrequency() => (0, DataQuality.NoCommunication);

        public (Phase3, DataQuality) GetVoltage() => (new Phase3(), DataQuality.NoCommunication);

        public (Phase3N, DataQuality) GetCurrent() => (new Phase3N(), DataQuality.NoCommunication);

        public (Phase3Total, DataQuality) GetPowerFactor() => (new Phase3Total(), DataQuality.NoCommunication);

        public (Phase3Total, DataQuality) GetActivePower() => (new Phase3Total(), DataQuality.NoCommunication);

        public (Phase3TotalUL, DataQuality) GetMeterValue() => (new Phase3TotalUL(), DataQuality.NoCommunication);

        public InternalEvent PollEvent() => null;

        public bool SaveMeterValue(bool force) => true;

        public bool SoftReset() => false;

        public bool HardReset() => false;
    }
}
