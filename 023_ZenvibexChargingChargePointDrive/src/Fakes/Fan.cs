namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated fan that keeps the state last switched to.
    /// </summary>
    internal class Fan : IFan
    {
        private volatile bool _turnedOn;

        public string GetDriverVersion() => "0";

        public bool GetState() => _turnedOn;

        public bool IsTurnedOn() => _turnedOn;

        public bool TurnOn()
        {
            _turnedOn = true;
            return true;
        }

        public bool TurnOff()
        {
            _turnedOn = false;
            return true;
        }
    }
}
