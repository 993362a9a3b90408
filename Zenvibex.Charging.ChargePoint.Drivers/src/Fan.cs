using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// This fan drives no hardware; it keeps the state last switched to.
    /// </summary>
    internal partial class Fan
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private volatile bool _turnedOn;

        public bool GetState() => _turnedOn;

        public bool IsTurnedOn() => _turnedOn;

        public bool TurnOn()
        {
            _log.Debug("Started");
            _turnedOn = true;
            return true;
        }

        public bool TurnOff()
        {
            _log.Debug("Stopped");
            _turnedOn = false;
            return true;
        }
    }
}
