/*
 * Declares a Wi-Fi reset that reports success as a bool.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IWifi
    {
        bool Reset();
    }
}
