/*
 * Wi-Fi enums with explicit, non-consecutive values, so stored numbers must match exactly.
 */
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum WifiAuthenticationType
    {
        Open = 0x00,
        Shared = 0x01,
        WpaPsk = 0x04,
        Wpa2Psk = 0x07
    }

    public enum WifiEncryptionType
    {
        None = 0x00,
        Wep = 0x01,
        Tkip = 0x02,
        Aes = 0x03,
        TkipAes = 0x04
    }
}
