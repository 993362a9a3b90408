/*
 * Fake Wi-Fi driver whose Reset always reports success.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    class Wifi : IWifi
    {
        public bool Reset()
        {
            return true;
        }
    }
}
