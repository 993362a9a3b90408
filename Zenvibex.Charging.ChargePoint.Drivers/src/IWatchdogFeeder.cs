/*
 * Declares a watchdog feeder that starts and stops, returning nothing.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IWatchdogFeeder
    {
        void Start();

        void Stop();
    }
}
