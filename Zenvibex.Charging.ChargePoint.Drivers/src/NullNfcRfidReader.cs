using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    ///     A dummy that tells everyone that nfc rfid reader is not operational
    /// </summary>
    internal class NullNfcRfidReader : INfcRfidReader
    {
        public bool HardReset()
        {
            return true;
        }

        public InternalEvent PollEvent()
        {
            return null;
        }
    }
}
