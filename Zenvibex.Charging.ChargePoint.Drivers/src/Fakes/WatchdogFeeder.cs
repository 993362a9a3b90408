/*
 * Fake watchdog feeder whose Start and Stop do nothing.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    class WatchdogFeeder : IWatchdogFeeder
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
