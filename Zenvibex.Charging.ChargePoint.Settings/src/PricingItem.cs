/*
 * Wi-Fi mode enums. WifiOperationMode has no member for 0, its default.
 */
namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum WifiOperationMode
    {
        Client = 2,
        Gateway = 1
    }

    public enum WifiNetworkMode
    {
        AhHoc,
        Infrastructure
    }
}
