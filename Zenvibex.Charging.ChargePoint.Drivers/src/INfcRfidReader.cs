/*
 * Declares an NFC/RFID reader polled for internal events, with a hard reset; its only
 * communication mode has value zero.
 */
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public enum NfcRfidCommunicationMode
    {
        NativeTagReadout = 0x00
    }
    
    public interface INfcRfidReader
    {
        bool HardReset();

        InternalEvent PollEvent();
    }
}
