namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated PLC modem whose pairing and reset commands always succeed.
    /// </summary>
    internal class Plc : IPlc
    {
        public string GetDriverVersion() => "0";

        public bool PairIec15118() => true;

        public bool PairLan() => true;

        public bool ResetIec15118() => true;

        public bool ResetLan() => true;
    }
}
